using System;
using System.IO;
using System.Threading.Tasks;
using FortniteLauncher;

internal class D3DCompilerCheck
{
    private const string FileName = "D3DCompiler_43.dll";

    public static async Task DownloadFile()
    {
        string System32Path = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string FilePath = Path.Combine(System32Path, FileName);
        // Check if File Exists then download it
        if (!File.Exists(FilePath))
        {
            await DownloadService.File($"{Definitions.CDN_URL}/{FileName}", System32Path, FileName);
        }
    }
}
