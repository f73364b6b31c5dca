using Xunit;

namespace FortniteLauncher.Tests;

// What stays on this machine.
[Collection("Launcher")]
public class LocalTests
{
    [Fact]
    public void AnExistingInstallIsFoundFromItselfOrAnyFolderInside()
    {
        string Root = Directory.CreateTempSubdirectory("dorvirex-existing-").FullName;
        string Install = Path.Combine(Root, "8.51");
        string Binaries = Path.Combine(Install, "FortniteGame", "Binaries", "Win64");
        Directory.CreateDirectory(Path.Combine(Install, "Engine"));
        Directory.CreateDirectory(Binaries);
        try
        {
            Assert.Equal(Install, PathHelper.FindValidInstallationPath(Install));
            Assert.Equal(Install, PathHelper.FindValidInstallationPath(Path.Combine(Install, "FortniteGame")));
            Assert.Equal(Install, PathHelper.FindValidInstallationPath(Binaries));
            Assert.Null(PathHelper.FindValidInstallationPath(Root));
            Assert.Null(PathHelper.FindValidInstallationPath(Path.Combine(Root, "missing")));
            Assert.Null(PathHelper.FindValidInstallationPath(""));
        }
        finally
        {
            Directory.Delete(Root, true);
        }
    }

    [Fact]
    public void SigningOutAndTheTogglesAreSavedAndLoadedBack()
    {
        UserSettings.LoadSettings();
        LauncherFixture.SignInAs("jonesy@dorvirex.test", "battlebus");
        GlobalSettings.Options.Username = "Jonesy";
        GlobalSettings.Options.SkinUrl = "https://api.dorvirex.example/skins/acc-jonesy.png";

        // What SettingsPage's sign-out and toggles write.
        GlobalSettings.Options.Email = GlobalSettings.Options.Password = GlobalSettings.Options.SkinUrl = string.Empty;
        GlobalSettings.Options.IsSoundEnabled = true;
        GlobalSettings.Options.EditOnReleaseEnabled = true;
        UserSettings.SaveSettings();
        UserSettings.LoadSettings();

        Assert.Equal("", GlobalSettings.Options.Email);
        Assert.Equal("", GlobalSettings.Options.Password);
        Assert.Equal("", GlobalSettings.Options.SkinUrl);
        Assert.Equal("Jonesy", GlobalSettings.Options.Username);
        Assert.True(GlobalSettings.Options.IsSoundEnabled);
        Assert.True(GlobalSettings.Options.EditOnReleaseEnabled);
    }
}
