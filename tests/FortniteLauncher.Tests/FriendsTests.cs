using Newtonsoft.Json.Linq;
using Xunit;

namespace FortniteLauncher.Tests;

// Friends and chat, between two accounts.
[Collection("Launcher")]
public class FriendsTests
{
    const string Jonesy = "jonesy@dorvirex.test", JonesyPassword = "battlebus";
    const string Peely = "peely@dorvirex.test", PeelyPassword = "banana";
    const string Ramirez = "ramirez@dorvirex.test", RamirezPassword = "supplydrop";

    static async Task<string> Add(string Email, string Password, string NameOrId) =>
        (string)(await DorvirexApi.FriendAdd(Email, Password, NameOrId))["status"];

    static string[] Ids(JObject Friends, string List) => Friends[List].Select(P => (string)P["id"]).ToArray();

    [Fact]
    public async Task ARequestAcceptedByTheOtherSideMakesFriendsWithActivity()
    {
        // Names are matched case-insensitively, so "peely" finds Peely.
        Assert.Equal("requested", await Add(Jonesy, JonesyPassword, "peely"));
        JObject Asked = await DorvirexApi.GetFriends(Peely, PeelyPassword);
        Assert.Contains("acc-jonesy", Ids(Asked, "incoming"));
        Assert.Contains("acc-peely", Ids(await DorvirexApi.GetFriends(Jonesy, JonesyPassword), "outgoing"));

        // Accepting is adding back the one who asked.
        Assert.Equal("accepted", await Add(Peely, PeelyPassword, "acc-jonesy"));
        JObject Friends = await DorvirexApi.GetFriends(Jonesy, JonesyPassword);

        // Only the friends list carries real activity; incoming, outgoing and blocked entries
        // always read "offline".
        JToken Friend = Friends["friends"].Single(P => (string)P["id"] == "acc-peely");
        Assert.Equal("in_match", (string)Friend["activity"]);
        // Jonesy's outgoing list is built from the other accounts' incoming lists, so accepting
        // empties both at once.
        Assert.Empty(Ids(Friends, "outgoing"));
        Assert.Empty(Ids(await DorvirexApi.GetFriends(Peely, PeelyPassword), "incoming"));

        // Remove clears both sides' friend lists, so Peely loses Jonesy too.
        Assert.Equal("Success", (string)(await DorvirexApi.FriendAction(Jonesy, JonesyPassword, "remove", "acc-peely"))["status"]);
        Assert.Empty(Ids(await DorvirexApi.GetFriends(Peely, PeelyPassword), "friends"));
    }

    [Fact]
    public async Task SearchFindsOtherPlayersByPartOfTheirName()
    {
        JObject Found = await DorvirexApi.SearchPlayers(Jonesy, JonesyPassword, "EEL");

        // Search is a case-insensitive substring match: "EEL" matches "Peely".
        Assert.Equal(new[] { "Peely" }, Found["results"].Select(P => (string)P["name"]));
        // The caller is left out of their own results.
        Assert.Empty((await DorvirexApi.SearchPlayers(Jonesy, JonesyPassword, "jonesy"))["results"]);
        // The query is trimmed, and an empty query returns nothing.
        Assert.Empty((await DorvirexApi.SearchPlayers(Jonesy, JonesyPassword, " "))["results"]);
    }

    [Fact]
    public async Task AddingIsRefusedForUnknownNamesAndYourself()
    {
        Assert.Equal("not_found", await Add(Jonesy, JonesyPassword, "Nobody"));
        // "JONESY" resolves to the caller's own account, so the answer is "self" rather than
        // "not_found".
        Assert.Equal("self", await Add(Jonesy, JonesyPassword, "JONESY"));
        // An empty password matches no account, so the server answers Invalid instead of a friend
        // status.
        Assert.Null(await DorvirexApi.FriendAdd(Jonesy, "", "Peely"));
    }

    [Fact]
    public async Task DeclineAndCancelDropTheRequest()
    {
        Assert.Equal("requested", await Add(Ramirez, RamirezPassword, "Jonesy"));
        // Declined by the one asked.
        await DorvirexApi.FriendAction(Jonesy, JonesyPassword, "remove", "acc-ramirez");
        Assert.Empty(Ids(await DorvirexApi.GetFriends(Ramirez, RamirezPassword), "outgoing"));

        Assert.Equal("requested", await Add(Ramirez, RamirezPassword, "Jonesy"));
        // Cancelled by the one who asked.
        await DorvirexApi.FriendAction(Ramirez, RamirezPassword, "remove", "acc-jonesy");
        Assert.DoesNotContain("acc-ramirez", Ids(await DorvirexApi.GetFriends(Jonesy, JonesyPassword), "incoming"));
    }

    [Fact]
    public async Task ABlockRefusesRequestsBothWaysUntilUnblocked()
    {
        await DorvirexApi.FriendAction(Peely, PeelyPassword, "block", "acc-ramirez");

        Assert.Contains("acc-ramirez", Ids(await DorvirexApi.GetFriends(Peely, PeelyPassword), "blocked"));
        // A block is checked from both sides, so neither account can send a request.
        Assert.Equal("blocked", await Add(Ramirez, RamirezPassword, "Peely"));
        Assert.Equal("blocked", await Add(Peely, PeelyPassword, "Ramirez"));

        await DorvirexApi.FriendAction(Peely, PeelyPassword, "unblock", "acc-ramirez");
        // Unblocking only edits the blocker's own list.
        Assert.Empty(Ids(await DorvirexApi.GetFriends(Peely, PeelyPassword), "blocked"));
        Assert.Equal("requested", await Add(Ramirez, RamirezPassword, "Peely"));
        // Cancels the request so later tests start without it.
        await DorvirexApi.FriendAction(Ramirez, RamirezPassword, "remove", "acc-peely");
    }

    [Fact]
    public async Task ChatMessagesReachThePeerAndAreReadOnce()
    {
        // The second add finds the first request in Ramirez's incoming list and accepts it.
        // Sending a message requires that friendship.
        await Add(Ramirez, RamirezPassword, "acc-raven");
        await Add("raven@dorvirex.test", "nevermore", "acc-ramirez");

        Assert.Equal("Success", (string)(await DorvirexApi.SendMessage(Ramirez, RamirezPassword, "acc-raven", "Drop at Tilted?"))["status"]);
        JObject Unread = await DorvirexApi.GetFriends("raven@dorvirex.test", "nevermore");
        // Fetching the conversation marks the peer's messages as read. That is why the unread
        // entry fetched afterwards is missing.
        JObject Read = await DorvirexApi.GetMessages("raven@dorvirex.test", "nevermore", "acc-ramirez");
        await DorvirexApi.SendMessage("raven@dorvirex.test", "nevermore", "acc-ramirez", "On my way");
        JObject Mine = await DorvirexApi.GetMessages(Ramirez, RamirezPassword, "acc-raven");

        Assert.Equal(1, (int)Unread["unread"]["acc-ramirez"]);
        Assert.Equal("Drop at Tilted?", (string)Read["messages"][0]["text"]);
        Assert.False((bool)Read["messages"][0]["mine"]);
        Assert.Null((await DorvirexApi.GetFriends("raven@dorvirex.test", "nevermore"))["unread"]["acc-ramirez"]);
        // Messages come back in the order they were sent, seen from Ramirez's side.
        Assert.Equal(new[] { true, false }, Mine["messages"].Select(M => (bool)M["mine"]));
        Assert.Equal("not_friends", (string)(await DorvirexApi.SendMessage(Jonesy, JonesyPassword, "acc-raven", "hi"))["status"]);
    }
}
