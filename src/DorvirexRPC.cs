using System;
using DiscordRPC;

/// <summary>
/// Discord presence: which launcher page is open, or what the player is doing in game.
/// Without Discord running nothing shows, and nothing fails.
/// </summary>
internal class DorvirexRPC
{
    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    private static DiscordRpcClient Client;
    private static string LauncherPage = "Play menu";
    private static string Activity = "offline";
    private static bool InGame;
    private static DateTime Since = DateTime.UtcNow;

    public static void SetLauncherPage(string Page)
    {
        LauncherPage = Page;
        Update();
    }

    // The server's activity for the player: "offline", "lobby" or "in_match".
    public static void SetGameActivity(string GameActivity)
    {
        Activity = GameActivity ?? "offline";
        Update();
    }

    public static void OnGameOpened()
    {
        InGame = true;
        Since = DateTime.UtcNow;
        Update();
    }

    public static void OnGameClosed()
    {
        InGame = false;
        Since = DateTime.UtcNow;
        Update();
    }

    private static void Update()
    {
        try
        {
            if (Client == null)
            {
                Client = new DiscordRpcClient(ApplicationId);
                Client.Initialize();
            }

            string Details = !InGame ? $"In the launcher · {LauncherPage}"
                : Activity == "in_match" ? "In a match"
                : Activity == "lobby" ? "In the lobby"
                : "Starting Fortnite";

            Client.SetPresence(new RichPresence
            {
                Details = Details,
                State = $"Season {ProjectDefinitions.Season} · {ProjectDefinitions.Build}",
                Timestamps = new Timestamps(Since),
                Assets = new Assets { LargeImageKey = "logo", LargeImageText = ProjectDefinitions.Name },
                Buttons = new[] { new Button { Label = "Join the Discord", Url = ProjectDefinitions.Discord } }
            });
        }
        catch
        {
            // Presence is a nicety; Discord problems never reach the launcher.
        }
    }
}
