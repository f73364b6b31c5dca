using Xunit;

namespace FortniteLauncher.Tests;

// The game download in Library, against the stand-in server's archive.
[Collection("Launcher")]
public class InstallerTests : IDisposable
{
    /// <summary>
    /// "Games" is not created here, so a test can check that nothing was made. Dispose deletes the
    /// whole temporary parent.
    /// </summary>
    readonly string Dir = Path.Combine(Directory.CreateTempSubdirectory("dorvirex-install-").FullName, "Games");
    DorvirexBackend.BackendState Server => LauncherFixture.Server.State;

    public InstallerTests()
    {
        // Empty is the baseline the broken-archive test expects to still find afterwards.
        GlobalSettings.Options.FortnitePath = "";
    }

    public void Dispose()
    {
        // The server state is shared by every test in the collection, so each setting is put back
        // after every test.
        Server.ArchiveChunkDelayMs = 0;
        Server.BuildAvailable = true;
        Server.BrokenArchive = false;
        Server.AdvertisedBuildSize = null;
        Server.ArchiveDrops = 0;
        GameInstaller.Cancel();
        Directory.Delete(Path.GetDirectoryName(Dir), true);
    }

    static async Task WaitForBytes()
    {
        // Waits up to about 5 s (500 × 10 ms) for the first bytes, so Pause and Cancel hit a
        // running download. On timeout it returns without failing.
        for (int Tries = 0; Tries < 500 && !(GameInstaller.State == GameInstaller.Phase.Downloading && GameInstaller.Done > 0); Tries++)
            await Task.Delay(10);
    }

    [Fact]
    public async Task TheBuildIsDownloadedUnpackedAndUsed()
    {
        await GameInstaller.Start(Dir);

        string Game = Path.Combine(Dir, GameInstaller.FolderName, "++Fortnite+Release-8.51-CL-6165369");
        Assert.Equal(Game, GlobalSettings.Options.FortnitePath);
        Assert.True(PathHelper.IsPathValid(Game));
        Assert.Null(GlobalSettings.Options.PendingInstallDir);
        Assert.Equal(GameInstaller.Phase.Idle, GameInstaller.State);
        Assert.Empty(Directory.GetFiles(Dir));
    }

    [Fact]
    public async Task APauseKeepsThePartialFileAndResumingAsksForTheRest()
    {
        // The server sends 64 KiB chunks, so a 20 ms pause per chunk keeps the download running
        // long enough to pause it midway.
        Server.ArchiveChunkDelayMs = 20;
        Task Download = GameInstaller.Start(Dir);
        await WaitForBytes();
        GameInstaller.Pause();
        await Download;

        string Part = Path.Combine(Dir, "Dorvirex-8.51.zip.part");
        long Kept = new FileInfo(Part).Length;
        Assert.Equal(GameInstaller.Phase.Paused, GameInstaller.State);
        Assert.InRange(Kept, 1, Server.Archive.Length - 1);
        Assert.Equal(Dir, GlobalSettings.Options.PendingInstallDir);

        Server.ArchiveChunkDelayMs = 0;
        GameInstaller.Restore();
        await GameInstaller.Start(GameInstaller.InstallDir);

        // Resuming asks for exactly the bytes not yet kept, and the server answers 206 from that
        // offset.
        Assert.Equal($"bytes={Kept}-", Server.LastArchiveRange);
        Assert.True(PathHelper.IsPathValid(GlobalSettings.Options.FortnitePath));
    }

    [Fact]
    public async Task ADroppedConnectionResumesFromThePartialFile()
    {
        // Each of the first two archive requests is cut off after one chunk, at most 64 KiB. The
        // third request completes the download.
        Server.ArchiveDrops = 2;

        await GameInstaller.Start(Dir);

        // The last try asked only for what the dropped ones hadn't brought.
        Assert.Matches("^bytes=[1-9][0-9]*-$", Server.LastArchiveRange);
        Assert.True(PathHelper.IsPathValid(GlobalSettings.Options.FortnitePath));
    }

    [Fact]
    public async Task CancelRemovesWhatWasDownloaded()
    {
        Server.ArchiveChunkDelayMs = 20;
        Task Download = GameInstaller.Start(Dir);
        await WaitForBytes();
        GameInstaller.Cancel();
        await Download;

        Assert.Empty(Directory.GetFiles(Dir));
        Assert.Null(GlobalSettings.Options.PendingInstallDir);
        Assert.Equal(GameInstaller.Phase.Idle, GameInstaller.State);
    }

    [Fact]
    public async Task AnArchiveWithoutTheGameFoldersIsNotUsed()
    {
        Server.BrokenArchive = true;

        await GameInstaller.Start(Dir);

        Assert.Equal("", GlobalSettings.Options.FortnitePath);
    }

    [Fact]
    public async Task AWithdrawnBuildChangesNothing()
    {
        Server.BuildAvailable = false;

        await GameInstaller.Start(Dir);

        Assert.False(Directory.Exists(Dir));
        Assert.Null(GlobalSettings.Options.PendingInstallDir);
        Assert.Equal(GameInstaller.Phase.Idle, GameInstaller.State);
    }

    [Fact]
    public async Task ABuildLargerThanTheFreeSpaceIsNotStarted()
    {
        // 2^55 bytes (32 PiB) is advertised as the build size, far more than any disk holds.
        Server.AdvertisedBuildSize = 1L << 55;

        await GameInstaller.Start(Dir);

        Assert.Empty(Directory.GetFiles(Dir));
        Assert.Equal(GameInstaller.Phase.Idle, GameInstaller.State);
    }

    // The free-space message names sizes through FormatBytes.
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1 KB")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(1073741823, "1024 MB")]
    [InlineData(5368709120, "5.00 GB")]
    [InlineData(2251799813685248, "2048.00 TB")]
    public void SizesReadInTheirLargestUnit(double Bytes, string Expected)
    {
        // 1073741823 is one byte short of 1 GiB and reads "1024 MB". 5368709120 is 5 × 1024³. 2^51
        // bytes reads "2048.00 TB", so nothing above TB is used.
        Assert.Equal(Expected, DorvirexApi.FormatBytes(Bytes));
    }
}
