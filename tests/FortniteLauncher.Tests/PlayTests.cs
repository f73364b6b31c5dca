using System.Diagnostics;
using System.Reflection;
using FortniteLauncher.Pages;
using Xunit;

namespace FortniteLauncher.Tests;

// Play starts the stand-in game from a temporary install; closing ends it.
[Collection("Launcher")]
public class PlayTests : IDisposable
{
    readonly string Root = Directory.CreateTempSubdirectory("dorvirex-play-").FullName;
    readonly string Install;
    readonly string Binaries;

    public PlayTests()
    {
        Install = Path.Combine(Root, "Fortnite 8.51");
        Binaries = Path.Combine(Install, "FortniteGame", "Binaries", "Win64");
        Directory.CreateDirectory(Path.Combine(Install, "Engine"));
        Directory.CreateDirectory(Binaries);
        GlobalSettings.Options.FortnitePath = Install;
        LauncherFixture.SignInAs("jonesy@dorvirex.test", "battlebus");
        PlayPage.SetWarning(null);
    }

    public void Dispose()
    {
        Processes.ForceCloseFortnite();
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "D3DCompiler_43.dll"));
        Directory.Delete(Root, true);
    }

    void PlaceGame() =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Game", "FortniteClient-Win64-Shipping.exe"), Path.Combine(Binaries, "FortniteClient-Win64-Shipping.exe"));

    static async Task Until(Func<bool> Condition)
    {
        for (int Tries = 0; Tries < 500 && !Condition(); Tries++)
            await Task.Delay(10);
        Assert.True(Condition());
    }

    static string Warning => (string)typeof(PlayPage).GetField("_warning", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public async Task PlayStartsTheClientSignedInAndTurnsBackWhenItExits()
    {
        PlaceGame();

        await Fortnite.Launch();
        bool RunningWhileOpen = Fortnite.GameRunning, ButtonWhileOpen = Definitions.BindPlayButton;
        string Arguments = Path.Combine(Binaries, "arguments.txt");
        await Until(() => File.Exists(Arguments) && File.ReadAllText(Arguments).Contains("-AUTH_TYPE=epic"));
        File.WriteAllText(Path.Combine(Binaries, "quit"), "");
        await Until(() => !Fortnite.GameRunning && Definitions.BindPlayButton);

        Assert.True(RunningWhileOpen);
        Assert.False(ButtonWhileOpen);
        Assert.Equal(new[]
        {
            "-epicapp=Fortnite", "-epicenv=Prod", "-epiclocale=en-us", "-epicportal", "-skippatchcheck", "-nobe", "-fromfl=eac",
            "-fltoken=3db3ba5dcbd2e16703f3978d", "-AUTH_LOGIN=jonesy@dorvirex.test", "-AUTH_PASSWORD=battlebus", "-AUTH_TYPE=epic"
        }, File.ReadAllLines(Arguments));
        // The required files came first.
        Assert.True(File.Exists(Path.Combine(Install, "Engine", "Binaries", "ThirdParty", "NVIDIA", "NVaftermath", "Win64", "GFSDK_Aftermath_Lib.x64.dll")));
        Assert.Empty(Fortnite.Started());
        Assert.Null(Warning);
    }

    [Fact]
    public async Task AClientThatCannotStartLeavesPlayReadyWithAWarning()
    {
        await Fortnite.Launch();

        Assert.False(Fortnite.GameRunning);
        Assert.True(Definitions.BindPlayButton);
        Assert.StartsWith("Fortnite couldn't start", Warning);
    }

    [Fact]
    public async Task ClosingFromTheLauncherEndsTheGame()
    {
        PlaceGame();
        await Fortnite.Launch();
        Process Client = Fortnite.Started().Single();

        LaunchStatusService.OnGameClosed(true);

        Assert.True(Client.HasExited);
        Assert.True(Definitions.BindPlayButton);
        await Until(() => !Fortnite.GameRunning);
    }

    [Fact]
    public async Task QuittingTheLauncherEndsTheGame()
    {
        PlaceGame();
        await Fortnite.Launch();
        Process Client = Fortnite.Started().Single();

        Fortnite.ShutdownWithGame();

        Assert.True(Client.HasExited);
        Assert.False(Fortnite.GameRunning);
    }
}
