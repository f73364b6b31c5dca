using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using FortniteLauncher.Pages;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;

/// <summary>
/// Compares this launcher with the newest release; a newer one is downloaded and run, and this
/// launcher quits so it can be replaced.
/// </summary>
internal class Updater
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    public static async void CheckAndApply(UpdatePage Page)
    {
        try
        {
            Page.SetStatus("Checking for updates…", $"Version {Definitions.CurrentVersion}");
            string Latest = await GetLatestVersion();

            if (!IsNewer(Latest, Definitions.CurrentVersion))
            {
                Page.Finish();
                return;
            }

            Page.SetStatus("Downloading the new launcher…", $"Version {Latest}");
            string Installer = await DownloadInstaller(Page.Report);

            Page.Applying();
            Process.Start(new ProcessStartInfo { FileName = Installer, UseShellExecute = true });
            Application.Current.Exit();
        }
        catch (Exception Error)
        {
            Page.Fail(Error.Message);
        }
    }

    public static async Task<string> GetLatestVersion()
    {
        JObject Data = await DorvirexApi.Get("/api/v1/launcher/version");
        return (string)Data["version"] ?? throw new InvalidDataException("The server didn't say which version is current.");
    }

    // Versions that can't be read never count as newer, so a bad answer can't force an update.
    public static bool IsNewer(string Latest, string Current)
    {
        return Version.TryParse(Latest, out Version LatestVersion)
            && Version.TryParse(Current, out Version CurrentVersion)
            && LatestVersion > CurrentVersion;
    }

    /// <summary>Downloads the installer to the temp folder, reporting bytes done and the total (0 when unknown).</summary>
    public static async Task<string> DownloadInstaller(Action<long, long> Report)
    {
        string Target = Path.Combine(Path.GetTempPath(), "DorvirexLauncherSetup.exe");

        using HttpResponseMessage Response = await Http.GetAsync(ProjectDefinitions.DownloadLauncherURL, HttpCompletionOption.ResponseHeadersRead);
        Response.EnsureSuccessStatusCode();
        long Total = Response.Content.Headers.ContentLength ?? 0;

        await using Stream Source = await Response.Content.ReadAsStreamAsync();
        await using FileStream Output = File.Create(Target);

        byte[] Buffer = new byte[81920];
        long Done = 0;
        int Read;
        while ((Read = await Source.ReadAsync(Buffer)) > 0)
        {
            await Output.WriteAsync(Buffer.AsMemory(0, Read));
            Done += Read;
            Report(Done, Total);
        }

        if (Total > 0 && Done < Total)
            throw new IOException("The download ended early.");

        return Target;
    }
}
