using System.IO;
using System.Threading.Tasks;
using FortniteLauncher;

internal class RedirectHandler
{
    // The game loads this library at start, which is what points it at the Dorvirex servers.
    private const string FileName = "GFSDK_Aftermath_Lib.x64.dll";

    public static async Task DownloadFile()
    {
        string GamePath = GlobalSettings.Options.FortnitePath;
        if (string.IsNullOrWhiteSpace(GamePath))
            return; // no game folder yet

        string Dir = Path.Combine(GamePath, "Engine", "Binaries", "ThirdParty", "NVIDIA", "NVaftermath", "Win64");
        Directory.CreateDirectory(Dir);

        await DownloadService.File($"{Definitions.AC_CDN_URL}/{FileName}", Dir, FileName);
    }
}
