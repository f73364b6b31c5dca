using System.Net;
using System.Runtime.CompilerServices;
using DorvirexBackend;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FortniteLauncher.Tests;

// Tests share the launcher's static state, so they run one at a time in one collection.
[CollectionDefinition("Launcher")]
public class LauncherCollection : ICollectionFixture<LauncherFixture> { }

/// <summary>
/// Starts the stand-in server once, points the launcher's HTTP clients at it and loads the
/// settings from a temporary folder.
/// </summary>
public class LauncherFixture
{
    public static Backend Server { get; private set; }

    // UserSettings reads the folder when its class loads, so it is set before any test runs.
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dorvirex-settings-").FullName);
    }

    public LauncherFixture()
    {
        Server = Backend.Start().GetAwaiter().GetResult();
        HttpClient.DefaultProxy = new WebProxy(Server.ProxyUri);
        UserSettings.LoadSettings();
    }

    public static string SettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvirex", "Config.json");

    public static void SignInAs(string Email, string Password)
    {
        GlobalSettings.Options.Email = Email;
        GlobalSettings.Options.Password = Password;
    }
}
