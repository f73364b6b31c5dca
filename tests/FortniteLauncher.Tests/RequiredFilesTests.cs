using DorvirexBackend;
using FortniteLauncher;
using Xunit;

namespace FortniteLauncher.Tests;

// The server's files brought into the game folder before a launch.
[Collection("Launcher")]
public class RequiredFilesTests : IDisposable
{
    readonly string Root = Directory.CreateTempSubdirectory("dorvirex-files-").FullName;
    readonly List<string> Progress = new();

    public RequiredFilesTests()
    {
        GlobalSettings.Options.FortnitePath = Path.Combine(Root, "game");
        DownloadService.ProgressChanged += Progress.Add;
    }

    public void Dispose()
    {
        DownloadService.ProgressChanged -= Progress.Add;
        Directory.Delete(Root, true);
    }

    // The folder PakChunk builds, through its own path strings.
    string PakDir => GlobalSettings.Options.FortnitePath + "\\FortniteGame\\Content\\Paks\\";

    [Fact]
    public async Task EveryListedPakArrivesWithItsSignatureAndStaleOnesArePruned()
    {
        Directory.CreateDirectory(PakDir);
        File.WriteAllText(Path.Combine(PakDir, "pakchunk_DorvirexOld-WindowsClient.pak"), "stale");
        File.WriteAllText(Path.Combine(PakDir, "pakchunk0-WindowsClient.pak"), "the game's own");

        await PakChunk.DorvirexPak();

        foreach (Pak Pak in LauncherFixture.Server.State.Paks)
        {
            Assert.Equal(Pak.Content, File.ReadAllBytes(PakDir + Pak.Name));
            Assert.True(File.Exists(PakDir + Path.ChangeExtension(Pak.Name, ".sig")));
        }
        Assert.False(File.Exists(Path.Combine(PakDir, "pakchunk_DorvirexOld-WindowsClient.pak")));
        Assert.True(File.Exists(Path.Combine(PakDir, "pakchunk0-WindowsClient.pak")));
    }

    [Fact]
    public async Task ACurrentPakIsKeptAndAWrongHashIsDropped()
    {
        Pak[] Paks = LauncherFixture.Server.State.Paks.ToArray();
        await PakChunk.DorvirexPak();
        DateTime Old = new(2020, 1, 1);
        File.SetLastWriteTimeUtc(PakDir + Paks[0].Name, Old);
        File.Delete(PakDir + Paks[1].Name);

        string Listed = Paks[1].ListedSha256;
        Paks[1].ListedSha256 = new string('0', 64);
        try { await PakChunk.DorvirexPak(); }
        finally { Paks[1].ListedSha256 = Listed; }

        Assert.Equal(Old, File.GetLastWriteTimeUtc(PakDir + Paks[0].Name));
        Assert.False(File.Exists(PakDir + Paks[1].Name));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "dorvirex-pak-" + Paks[1].Name)));
    }

    [Fact]
    public async Task TheRedirectLibraryArrivesWhereTheGameLoadsItWithProgress()
    {
        await RedirectHandler.DownloadFile();

        string Library = Path.Combine(GlobalSettings.Options.FortnitePath, "Engine", "Binaries", "ThirdParty", "NVIDIA", "NVaftermath", "Win64", "GFSDK_Aftermath_Lib.x64.dll");
        Assert.Equal(BackendState.Bytes("GFSDK_Aftermath_Lib.x64.dll", 20_000), File.ReadAllBytes(Library));
        Assert.Contains("Downloading GFSDK_Aftermath_Lib.x64.dll (100%)", Progress);

        // Without a game folder there is nowhere to put it.
        GlobalSettings.Options.FortnitePath = "";
        Progress.Clear();
        await RedirectHandler.DownloadFile();
        Assert.Empty(Progress);
    }

    [Fact]
    public async Task TheCompilerLibraryArrivesInTheSystemFolder()
    {
        string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "D3DCompiler_43.dll");
        try
        {
            await D3DCompilerCheck.DownloadFile();
            Assert.Equal(BackendState.Bytes("D3DCompiler_43.dll", 20_000), File.ReadAllBytes(Target));
        }
        finally
        {
            File.Delete(Target);
        }
    }

    [Fact]
    public async Task AFailedDownloadIsReportedAndLeavesNothingBehind()
    {
        await DownloadService.File("https://api.launcher.example/cdn/missing.dll", Root, "missing.dll");

        Assert.StartsWith("Couldn't download missing.dll", Progress.Last());
        Assert.Empty(Directory.GetFiles(Root));
    }
}
