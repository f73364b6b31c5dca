using System.Threading.Tasks;

internal class RequiredFilesDownloader
{
    public static async Task Download()
    {
        DownloadStatusPresenter.ShowMessage();
        await PakChunk.DorvirexPak();
        await PakChunk.BubbleBuilds();
        await RedirectHandler.DownloadFile();
        await VivoxVoiceHandler.DownloadFile();
        await D3DCompilerCheck.DownloadFile();
    }
}
