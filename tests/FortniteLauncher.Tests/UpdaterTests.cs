using Xunit;

namespace FortniteLauncher.Tests;

// The launcher update's version check and download.
[Collection("Launcher")]
public class UpdaterTests
{
    [Fact]
    public async Task ANewerReleaseIsDownloadedWithProgress()
    {
        Assert.False(Updater.IsNewer(await Updater.GetLatestVersion(), Definitions.CurrentVersion));

        LauncherFixture.Server.State.LatestLauncher = "1.2.0";
        string Latest;
        try { Latest = await Updater.GetLatestVersion(); }
        finally { LauncherFixture.Server.State.LatestLauncher = Definitions.CurrentVersion; }
        List<(long Done, long Total)> Reports = new();
        string Installer = await Updater.DownloadInstaller((Done, Total) => Reports.Add((Done, Total)));

        Assert.True(Updater.IsNewer(Latest, Definitions.CurrentVersion));
        Assert.Equal(LauncherFixture.Server.State.Installer, File.ReadAllBytes(Installer));
        Assert.Equal((LauncherFixture.Server.State.Installer.Length, LauncherFixture.Server.State.Installer.Length), Reports.Last());
        File.Delete(Installer);
    }

    [Theory]
    [InlineData("1.1.6", "1.1.55", false)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.1.55", "1.1.55", false)]
    [InlineData("", "1.1.55", false)]
    [InlineData("latest", "1.1.55", false)]
    public void VersionsCompareByNumber(string Latest, string Current, bool Newer)
    {
        Assert.Equal(Newer, Updater.IsNewer(Latest, Current));
    }

    [Fact]
    public async Task AnUnreachableServerFailsTheCheck()
    {
        LauncherFixture.Server.State.Down = true;
        try { await Assert.ThrowsAnyAsync<Exception>(Updater.GetLatestVersion); }
        finally { LauncherFixture.Server.State.Down = false; }
    }
}
