/*
 * Wraps a remote JSON HTTP API for the launcher: a single shared HttpClient sends every call, Get
 * backs the status query, and the credential-bearing form POSTs (player summary, shop, purchase,
 * and the friends and messages helpers that go through PostLauncher) add email and password fields
 * to each request body. ChangeDisplayName sends the same credentials as JSON instead. Get lets its
 * exceptions reach the caller, but every other request method catches all errors and returns null
 * or a default result object. Two static formatters turn raw seconds and byte counts into short
 * display strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

public class DorvirexApi
{
    // Reports the launcher version through this header on every request.
    public static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Builds the client once for the static field; the 10-second timeout and both default headers
    /// apply to every request made through Http, including AvatarImage downloads.
    /// </summary>
    private static HttpClient CreateClient()
    {
        HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };
        Client.DefaultRequestHeaders.Add("X-Launcher-Version", Definitions.CurrentVersion);
        // A second fixed header carries a key string on every request.
        Client.DefaultRequestHeaders.Add("X-Dorvirex-Key", "YOUR_LAUNCHER_KEY");
        return Client;
    }

    public class ServerStatus
    {
        public bool Online;
        public int Players;
        public int Lobbies;
        public int InMatch;
        public long Uptime;
        public string Build = ProjectDefinitions.Build;
    }

    /// <summary>
    /// Path is appended to the base address, so it must start with a slash. A transport failure, a
    /// non-success status or invalid JSON is thrown to the caller and not caught here.
    /// </summary>
    public static async Task < JObject > Get(string Path)
    {
        HttpResponseMessage Response = await Http.GetAsync("https://api.dorvirex.example" + Path);

        try
        {
            Response.EnsureSuccessStatusCode();
            return JObject.Parse(await Response.Content.ReadAsStringAsync());
        }
        finally
        {
            // Runs in finally, so the response is released even when the status check or the parse
            // throws.
            Response?.Dispose();
        }
    }

    /// <summary>
    /// Any failure from Get yields a result with Online false, zero counts and Build left at its
    /// field default. Otherwise missing fields fall back to 0, and Online is true only when status
    /// is exactly "online".
    /// </summary>
    public static async Task < ServerStatus > GetStatus()
    {
        try
        {
            JObject Data = await Get("/api/v1/status");

            return new ServerStatus
            {
                Online = (string?)Data["status"] == "online",
                Players = (int?)Data["players"] ?? 0,
                Lobbies = (int?)Data["lobbies"] ?? 0,
                InMatch = (int?)Data["inMatch"] ?? 0,
                Uptime = (long?)Data["uptime"] ?? 0,
                Build = (string?)Data["build"] ?? ProjectDefinitions.Build
            };
        }
        catch
        {
            return new ServerStatus { Online = false };
        }
    }

    public class PlayerSummary
    {
        public string SkinUrl = "";
        public string Activity = "offline";
        public string DisplayName = "";
        public string NameChangeAvailableAt = "";
    }

    /// <summary>Read-only profile summary for the launcher.</summary>
    public static async Task<PlayerSummary?> GetPlayerSummary(string Email, string Password)
    {
        // Blank credentials return null without a network call.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            return null;

        try
        {
            using FormUrlEncodedContent Body = new(new[]
            {
                new KeyValuePair<string, string>("email", Email),
                new KeyValuePair<string, string>("password", Password),
            });

            using HttpResponseMessage Response = await Http.PostAsync(
                "https://api.dorvirex.example/api/v1/launcher/player", Body);

            Response.EnsureSuccessStatusCode();
            JObject Data = JObject.Parse(await Response.Content.ReadAsStringAsync());

            // The comparison is case-sensitive, so any status other than exactly "Success" gives
            // null, just as a network or parse failure does.
            if ((string?)Data["status"] != "Success")
                return null;

            return new PlayerSummary
            {
                SkinUrl = (string?)Data["skin"] ?? "",
                Activity = (string?)Data["activity"] ?? "offline",
                DisplayName = (string?)Data["displayName"] ?? "",
                NameChangeAvailableAt = (string?)Data["nameChangeAvailableAt"] ?? "",
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Launcher shop catalogue data (read-only).</summary>
    public static async Task<JObject?> GetLauncherShop(string Email, string Password)
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            return null;

        try
        {
            using FormUrlEncodedContent Body = new(new[]
            {
                new KeyValuePair<string, string>("email", Email),
                new KeyValuePair<string, string>("password", Password),
            });

            using HttpResponseMessage Response = await Http.PostAsync(
                "https://api.dorvirex.example/api/v1/launcher/shop", Body);

            // Any non-success status makes this throw, and the catch turns it into null, so
            // callers cannot tell an HTTP error from a network error.
            Response.EnsureSuccessStatusCode();
            return JObject.Parse(await Response.Content.ReadAsStringAsync());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Purchases a shop offer.</summary>
    public static async Task<JObject?> PurchaseShopItem(string Email, string Password, string OfferId)
    {
        // All three values must be non-blank before anything is sent.
        if (string.IsNullOrWhiteSpace(Email)
            || string.IsNullOrWhiteSpace(Password)
            || string.IsNullOrWhiteSpace(OfferId))
            return null;

        try
        {
            using FormUrlEncodedContent Body = new(new[]
            {
                new KeyValuePair<string, string>("email", Email),
                new KeyValuePair<string, string>("password", Password),
                new KeyValuePair<string, string>("offerId", OfferId),
            });

            using HttpResponseMessage Response = await Http.PostAsync(
                "https://api.dorvirex.example/api/v1/launcher/shop/purchase", Body);

            // The status code is not checked here, so an error response with a JSON body is
            // returned to the caller like a success; only a body that is not JSON parses to an
            // exception and becomes null.
            return JObject.Parse(await Response.Content.ReadAsStringAsync());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Signed-in launcher POST with credentials in form fields only.</summary>
    public static async Task<JObject?> PostLauncher(string Path, string Email, string Password,
        params KeyValuePair<string, string>[] Fields)
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            return null;

        try
        {
            // Email and password always come first in the form body, ahead of any caller fields.
            List<KeyValuePair<string, string>> Pairs = new()
            {
                new KeyValuePair<string, string>("email", Email),
                new KeyValuePair<string, string>("password", Password),
            };

            // Caller fields are added after the credentials without de-duplication, so a repeated
            // key is sent twice.
            Pairs.AddRange(Fields);

            using FormUrlEncodedContent Body = new(Pairs);
            using HttpResponseMessage Response = await Http.PostAsync(
                "https://api.dorvirex.example" + Path, Body);

            Response.EnsureSuccessStatusCode();
            return JObject.Parse(await Response.Content.ReadAsStringAsync());
        }
        catch
        {
            return null;
        }
    }

    public static Task<JObject?> GetFriends(string Email, string Password) =>
        PostLauncher("/api/v1/launcher/friends", Email, Password);

    public static Task<JObject?> SearchPlayers(string Email, string Password, string Query) =>
        PostLauncher("/api/v1/launcher/friends/search", Email, Password,
            new KeyValuePair<string, string>("query", Query ?? ""));

    /// <summary>
    /// Action becomes the final path segment after /friends/, so the caller's string decides which
    /// endpoint is called.
    /// </summary>
    public static Task<JObject?> FriendAction(string Email, string Password, string Action, string AccountId) =>
        PostLauncher("/api/v1/launcher/friends/" + Action, Email, Password,
            new KeyValuePair<string, string>("id", AccountId ?? ""));

    public static Task<JObject?> FriendAdd(string Email, string Password, string NameOrId) =>
        PostLauncher("/api/v1/launcher/friends/add", Email, Password,
            new KeyValuePair<string, string>("name", NameOrId ?? ""));

    public static Task<JObject?> GetMessages(string Email, string Password, string Peer) =>
        PostLauncher("/api/v1/launcher/messages", Email, Password,
            new KeyValuePair<string, string>("peer", Peer ?? ""));

    /// <summary>
    /// Null peer or text is sent as an empty field rather than omitted.
    /// </summary>
    public static Task<JObject?> SendMessage(string Email, string Password, string Peer, string Text) =>
        PostLauncher("/api/v1/launcher/messages/send", Email, Password,
            new KeyValuePair<string, string>("peer", Peer ?? ""),
            new KeyValuePair<string, string>("text", Text ?? ""));

    public class NameChangeResult
    {
        public string Status = "Error";
        public string DisplayName = "";
        public string AvailableAt = "";
    }

    /// <summary>
    /// Unlike the form-based calls, this one has no blank-input check and sends its fields as a
    /// JSON body.
    /// </summary>
    public static async Task<NameChangeResult> ChangeDisplayName(
        string Email, string Password, string DisplayName)
    {
        try
        {
            JObject Credentials = JObject.FromObject(new
            {
                email = Email,
                password = Password,
                displayName = DisplayName,
            });

            using StringContent Body = new(
                Credentials.ToString(), Encoding.UTF8, "application/json");

            using HttpResponseMessage Response = await Http.PostAsync(
                "https://api.dorvirex.example/api/v1/launcher/name", Body);

            // The body is parsed whatever the status code, so a server error reply still supplies
            // its own status and availableAt; only a thrown exception forces Status to "Error".
            JObject Data = JObject.Parse(await Response.Content.ReadAsStringAsync());
            return new NameChangeResult
            {
                Status = (string?)Data["status"] ?? "Error",
                DisplayName = (string?)Data["displayName"] ?? "",
                AvailableAt = (string?)Data["availableAt"] ?? "",
            };
        }
        catch
        {
            return new NameChangeResult { Status = "Error" };
        }
    }

    /// <summary>
    /// Each branch truncates by integer division. For 3725 s, Minutes is 62 and Hours is 1, giving
    /// "1h 2m". For 90061 s, Hours is 25, giving "1d 1h".
    /// </summary>
    public static string FormatDuration(long Seconds)
    {
        if (Seconds < 60)
            return $"{Seconds}s";

        long Minutes = Seconds / 60;
        if (Minutes < 60)
            return $"{Minutes}m";

        long Hours = Minutes / 60;
        if (Hours < 24)
            return $"{Hours}h {Minutes % 60}m";

        return $"{Hours / 24}d {Hours % 24}h";
    }

    public static string FormatBytes(double Bytes)
    {
        string[] Units = { "B", "KB", "MB", "GB", "TB" };

        int Index = 0;
        // Divides by 1024 until the value is under 1024 or the unit reaches TB, so larger values
        // stay in TB with a bigger number.
        while (Bytes >= 1024 && Index < Units.Length - 1)
        {
            Bytes /= 1024;
            Index++;
        }

        // B, KB and MB show at most one decimal (1536 becomes "1.5 KB"). GB and TB always show
        // two, so 5368709120 becomes "5.00 GB".
        return Index < 3 ? $"{Bytes:0.#} {Units[Index]}" : $"{Bytes:0.00} {Units[Index]}";
    }
}
