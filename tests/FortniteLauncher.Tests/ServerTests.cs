using Newtonsoft.Json.Linq;
using Xunit;

namespace FortniteLauncher.Tests;

// The status line, the player summary, the leaderboard and the name change.
[Collection("Launcher")]
public class ServerTests
{
    [Fact]
    public async Task StatusIsOnlineWithCountsAndOfflineWhenUnreachable()
    {
        DorvirexApi.ServerStatus Online = await DorvirexApi.GetStatus();
        LauncherFixture.Server.State.Down = true;
        DorvirexApi.ServerStatus Offline;
        try { Offline = await DorvirexApi.GetStatus(); }
        finally { LauncherFixture.Server.State.Down = false; }

        Assert.True(Online.Online);
        Assert.Equal(Online.Lobbies + Online.InMatch, Online.Players);
        Assert.True(Online.Lobbies >= 1 && Online.InMatch >= 1);
        Assert.Equal("8.51", Online.Build);
        Assert.False(Offline.Online);
        Assert.Equal(0, Offline.Players);
    }

    [Theory]
    [InlineData(59, "59s")]
    [InlineData(60, "1m")]
    [InlineData(3599, "59m")]
    [InlineData(3600, "1h 0m")]
    [InlineData(86399, "23h 59m")]
    [InlineData(90061, "1d 1h")]
    [InlineData(-5, "-5s")]
    public void UptimeReadsInItsLargestUnits(long Seconds, string Expected)
    {
        Assert.Equal(Expected, DorvirexApi.FormatDuration(Seconds));
    }

    [Fact]
    public async Task ThePlayerSummaryNeedsValidCredentials()
    {
        DorvirexApi.PlayerSummary Summary = await DorvirexApi.GetPlayerSummary("peely@dorvirex.test", "banana");

        Assert.Equal("in_match", Summary.Activity);
        Assert.EndsWith("/skins/acc-peely.png", Summary.SkinUrl);
        Assert.False(string.IsNullOrEmpty(Summary.DisplayName));
        Assert.Null(await DorvirexApi.GetPlayerSummary("peely@dorvirex.test", "apple"));
        Assert.Null(await DorvirexApi.GetPlayerSummary("", "banana"));
    }

    [Fact]
    public async Task TheLeaderboardIsRankedByWins()
    {
        JObject Body = await DorvirexApi.Get("/api/v1/leaderboard");

        int[] Wins = Body["players"].Select(P => (int)P["wins"]).ToArray();
        Assert.Equal("Peely", (string)Body["players"][0]["name"]);
        Assert.Equal(Wins.OrderByDescending(W => W), Wins);
    }

    [Fact]
    public async Task NameChangesAreJudgedByTheServer()
    {
        const string Email = "raven@dorvirex.test", Password = "nevermore";

        DorvirexApi.NameChangeResult Changed = await DorvirexApi.ChangeDisplayName(Email, Password, "  Raven.Two ");
        DorvirexApi.NameChangeResult Unchanged = await DorvirexApi.ChangeDisplayName(Email, Password, "Raven.Two");

        Assert.Equal("changed", Changed.Status);
        Assert.Equal("Raven.Two", Changed.DisplayName);
        Assert.Equal("unchanged", Unchanged.Status);
        Assert.Equal("taken", (await DorvirexApi.ChangeDisplayName(Email, Password, "jonesy")).Status);
        Assert.Equal("invalid_name", (await DorvirexApi.ChangeDisplayName(Email, Password, "Ra")).Status);
        Assert.Equal("invalid_name", (await DorvirexApi.ChangeDisplayName(Email, Password, "Raven!")).Status);
        Assert.Equal("blocked_name", (await DorvirexApi.ChangeDisplayName(Email, Password, "TheAdmin")).Status);
        Assert.Equal("Invalid", (await DorvirexApi.ChangeDisplayName(Email, "wrong", "Someone")).Status);
        // A refusal still carries the current name.
        Assert.Equal("Raven.Two", (await DorvirexApi.ChangeDisplayName(Email, Password, "Ra")).DisplayName);
    }
}
