using FortniteLauncher.Pages;
using Xunit;

namespace FortniteLauncher.Tests;

// Sign in through LoginPage's check against the stand-in server.
[Collection("Launcher")]
public class LoginTests
{
    [Fact]
    public async Task AGoodAccountSignsInAndIsStored()
    {
        GlobalSettings.Options.Email = GlobalSettings.Options.Password = GlobalSettings.Options.SkinUrl = "";

        ApiResponse Response = await LoginPage.VerifyLogin(" jonesy@dorvirex.test ", "battlebus");

        Assert.Equal(VerifyLoginStatus.Success, LoginPage.StatusOf(Response));
        Assert.Equal("jonesy@dorvirex.test", GlobalSettings.Options.Email);
        Assert.Equal("battlebus", GlobalSettings.Options.Password);
        Assert.Equal("Jonesy", GlobalSettings.Options.Username);
        Assert.EndsWith("/skins/acc-jonesy.png", GlobalSettings.Options.SkinUrl);
        Assert.Contains("jonesy@dorvirex.test", File.ReadAllText(LauncherFixture.SettingsFile));
    }

    [Theory]
    [InlineData("ramirez@dorvirex.test", "supplydrop", VerifyLoginStatus.Donator, true)]
    [InlineData("banned@dorvirex.test", "aimbot", VerifyLoginStatus.Banned, false)]
    [InlineData("waiting@dorvirex.test", "letmein", VerifyLoginStatus.Deny, false)]
    [InlineData("jonesy@dorvirex.test", "wrong", VerifyLoginStatus.Invalid, false)]
    public async Task EachAnswerComesBackAsItsStatusAndOnlyAllowedOnesAreStored(string Email, string Password, VerifyLoginStatus Expected, bool Stored)
    {
        GlobalSettings.Options.Email = "before@dorvirex.test";

        ApiResponse Response = await LoginPage.VerifyLogin(Email, Password);

        Assert.Equal(Expected, LoginPage.StatusOf(Response));
        Assert.Equal(Stored ? Email : "before@dorvirex.test", GlobalSettings.Options.Email);
        // A refused account is offered the invite.
        Assert.Equal(Expected == VerifyLoginStatus.Deny, !string.IsNullOrEmpty(Response.InviteUrl));
    }

    [Fact]
    public async Task AnOlderLauncherIsOutdated()
    {
        string Minimum = LauncherFixture.Server.State.MinimumLauncher;
        LauncherFixture.Server.State.MinimumLauncher = "9.0.0";
        try
        {
            Assert.Equal(VerifyLoginStatus.Outdated, LoginPage.StatusOf(await LoginPage.VerifyLogin("jonesy@dorvirex.test", "battlebus")));
        }
        finally
        {
            LauncherFixture.Server.State.MinimumLauncher = Minimum;
        }
    }

    [Theory]
    [InlineData("", "battlebus")]
    [InlineData("jonesy@dorvirex.test", "  ")]
    public async Task ABlankFieldSendsNothing(string Email, string Password)
    {
        // A request that was sent comes back as a response, even when it fails.
        Assert.Null(await LoginPage.VerifyLogin(Email, Password));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0")]
    [InlineData("success")]
    [InlineData("Maintenance")]
    public void AnUnknownStatusIsAnErrorNeverSuccess(string Status)
    {
        Assert.Equal(VerifyLoginStatus.Error, LoginPage.StatusOf(new ApiResponse { Status = Status }));
        Assert.Equal(VerifyLoginStatus.Error, LoginPage.StatusOf(null));
    }

    [Fact]
    public async Task AnUnreachableServerIsAnError()
    {
        LauncherFixture.Server.State.Down = true;
        try
        {
            Assert.Equal(VerifyLoginStatus.Error, LoginPage.StatusOf(await LoginPage.VerifyLogin("jonesy@dorvirex.test", "battlebus")));
        }
        finally
        {
            LauncherFixture.Server.State.Down = false;
        }
    }
}
