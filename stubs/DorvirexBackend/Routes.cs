// Stand-in for the Dorvirex game server: every answer the launcher asks for, computed from the
// in-memory state and the request.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DorvirexBackend;

static class Routes
{
    static readonly Regex NameRule = new(@"^[A-Za-z0-9 ._-]{3,16}$");

    public static void Map(WebApplication App, BackendState State)
    {
        App.Use(async (Context, Next) =>
        {
            if (State.Down) { Context.Abort(); return; }
            await Next(Context);
        });

        App.MapGet("/api/v1/status", () =>
        {
            lock (State)
            {
                int Lobbies = State.Accounts.Count(A => A.Activity == "lobby");
                int InMatch = State.Accounts.Count(A => A.Activity == "in_match");
                return Json(new JsonObject
                {
                    ["status"] = "online", ["players"] = Lobbies + InMatch, ["lobbies"] = Lobbies, ["inMatch"] = InMatch,
                    ["uptime"] = (long)(DateTime.UtcNow - State.StartedAt).TotalSeconds, ["build"] = "8.51"
                });
            }
        });

        App.MapGet("/api/v1/leaderboard", () =>
        {
            lock (State)
                return Json(new JsonObject
                {
                    ["players"] = Array(State.Accounts.Where(A => A.Wins > 0).OrderByDescending(A => A.Wins).Select(A => new JsonObject
                    {
                        ["name"] = A.Name, ["wins"] = A.Wins, ["level"] = A.Level, ["tier"] = A.Tier
                    }))
                });
        });

        App.MapPost("/api/v1/launcher/login", async (HttpContext Context) =>
        {
            IFormCollection Form = await Context.Request.ReadFormAsync();
            lock (State)
            {
                string Version = Context.Request.Headers["X-Launcher-Version"].ToString();
                if (!System.Version.TryParse(Version, out Version Sent) || Sent < System.Version.Parse(State.MinimumLauncher))
                    return Json(new JsonObject { ["status"] = "Outdated" });

                Account Me = State.Find(Form["email"], Form["password"]);
                if (Me == null)
                    return Json(new JsonObject { ["status"] = "Invalid" });

                return Json(new JsonObject
                {
                    ["status"] = Me.Status, ["username"] = Me.Name, ["email"] = Me.Email, ["skin"] = Me.Skin,
                    ["inviteUrl"] = Me.Status == "Deny" ? State.InviteUrl : null
                });
            }
        });

        App.MapGet("/api/v1/launcher/version", () => Json(new JsonObject { ["version"] = State.LatestLauncher }));
        App.MapGet("/go/download", () => Results.File(State.Installer, "application/octet-stream", "DorvirexLauncherSetup.exe"));
        App.MapGet("/cdn/{File}", (string File) =>
            File is "D3DCompiler_43.dll" or "GFSDK_Aftermath_Lib.x64.dll"
                ? Results.File(BackendState.Bytes(File, 20_000), "application/octet-stream") : Results.NotFound());

        MapSignedIn(App, State, "/api/v1/launcher/player", (Me, Form) => new JsonObject
        {
            ["status"] = "Success", ["skin"] = Me.Skin, ["activity"] = Me.Activity, ["displayName"] = Me.Name,
            ["nameChangeAvailableAt"] = DateTime.UtcNow.ToString("o")
        });

        MapSignedIn(App, State, "/api/v1/launcher/shop", (Me, Form) => new JsonObject
        {
            ["status"] = "Success", ["vbucks"] = Me.Vbucks,
            ["featured"] = Array(State.Offers.Where(O => O.Section == "featured").Select(O => OfferJson(O, Me))),
            ["daily"] = Array(State.Offers.Where(O => O.Section == "daily").Select(O => OfferJson(O, Me)))
        });

        MapSignedIn(App, State, "/api/v1/launcher/shop/purchase", (Me, Form) =>
        {
            Offer Offer = State.Offers.FirstOrDefault(O => O.OfferId == Form["offerId"]);
            string Status = Offer == null ? "NotFound"
                : Offer.Items.All(I => Me.Owned.Contains(I.Id)) ? "AlreadyOwned"
                : Offer.Price > Me.Vbucks ? "InsufficientFunds"
                : "Success";
            if (Status == "Success")
            {
                Me.Vbucks -= Offer.Price;
                Me.Owned.UnionWith(Offer.Items.Select(I => I.Id));
            }
            return new JsonObject { ["status"] = Status, ["vbucks"] = Me.Vbucks };
        });

        MapSignedIn(App, State, "/api/v1/launcher/friends", (Me, Form) =>
        {
            JsonObject Unread = new();
            foreach (var Group in State.Messages.Where(M => M.To == Me.Id && !M.Read).GroupBy(M => M.From))
                Unread[Group.Key] = Group.Count();
            return new JsonObject
            {
                ["status"] = "Success",
                ["friends"] = People(State, Me.Friends, true),
                ["incoming"] = People(State, Me.Incoming, false),
                ["outgoing"] = People(State, State.Accounts.Where(A => A.Incoming.Contains(Me.Id)).Select(A => A.Id), false),
                ["blocked"] = People(State, Me.Blocked, false),
                ["unread"] = Unread
            };
        });

        MapSignedIn(App, State, "/api/v1/launcher/friends/search", (Me, Form) =>
        {
            string Query = Form["query"].ToString().Trim();
            return new JsonObject
            {
                ["status"] = "Success",
                ["results"] = Array(State.Accounts
                    .Where(A => A != Me && Query.Length > 0 && A.Name.Contains(Query, StringComparison.OrdinalIgnoreCase))
                    .Select(A => new JsonObject { ["id"] = A.Id, ["name"] = A.Name }))
            };
        });

        MapSignedIn(App, State, "/api/v1/launcher/friends/add", (Me, Form) =>
        {
            string Wanted = Form["name"].ToString().Trim();
            Account Them = State.ById(Wanted)
                ?? State.Accounts.FirstOrDefault(A => string.Equals(A.Name, Wanted, StringComparison.OrdinalIgnoreCase));
            string Status;
            if (Them == null) Status = "not_found";
            else if (Them == Me) Status = "self";
            else if (Me.Blocked.Contains(Them.Id) || Them.Blocked.Contains(Me.Id)) Status = "blocked";
            else if (Me.Friends.Contains(Them.Id) || Me.Incoming.Remove(Them.Id))
            {
                Me.Friends.Add(Them.Id);
                Them.Friends.Add(Me.Id);
                Status = "accepted";
            }
            else
            {
                Them.Incoming.Add(Me.Id);
                Status = "requested";
            }
            return new JsonObject { ["status"] = Status };
        });

        MapSignedIn(App, State, "/api/v1/launcher/friends/{Action}", (Me, Form, Action) =>
        {
            Account Them = State.ById(Form["id"]);
            if (Them == null || Action is not ("remove" or "block" or "unblock"))
                return new JsonObject { ["status"] = "not_found" };

            if (Action == "unblock")
            {
                Me.Blocked.Remove(Them.Id);
                return new JsonObject { ["status"] = "Success" };
            }

            // Removing or blocking also drops requests either way.
            Me.Friends.Remove(Them.Id);
            Them.Friends.Remove(Me.Id);
            Me.Incoming.Remove(Them.Id);
            Them.Incoming.Remove(Me.Id);
            if (Action == "block") Me.Blocked.Add(Them.Id);
            return new JsonObject { ["status"] = "Success" };
        });

        MapSignedIn(App, State, "/api/v1/launcher/messages", (Me, Form) =>
        {
            string Peer = Form["peer"];
            List<Message> Talk = State.Messages.Where(M => (M.From == Me.Id && M.To == Peer) || (M.From == Peer && M.To == Me.Id)).ToList();
            foreach (Message M in Talk.Where(M => M.To == Me.Id)) M.Read = true;
            return new JsonObject
            {
                ["status"] = "Success",
                ["messages"] = Array(Talk.Select(M => new JsonObject { ["text"] = M.Text, ["mine"] = M.From == Me.Id }))
            };
        });

        MapSignedIn(App, State, "/api/v1/launcher/messages/send", (Me, Form) =>
        {
            string Peer = Form["peer"], Text = Form["text"].ToString().Trim();
            if (!Me.Friends.Contains(Peer ?? "")) return new JsonObject { ["status"] = "not_friends" };
            if (Text.Length == 0) return new JsonObject { ["status"] = "empty" };
            State.Messages.Add(new Message { From = Me.Id, To = Peer, Text = Text });
            return new JsonObject { ["status"] = "Success" };
        });

        App.MapPost("/api/v1/launcher/name", async (HttpContext Context) =>
        {
            JsonNode Body = await JsonNode.ParseAsync(Context.Request.Body);
            lock (State)
            {
                Account Me = State.Find((string)Body?["email"], (string)Body?["password"]);
                if (Me == null) return Json(new JsonObject { ["status"] = "Invalid" });

                string Wanted = ((string)Body["displayName"] ?? "").Trim();
                string Status = !NameRule.IsMatch(Wanted) ? "invalid_name"
                    : State.BlockedWords.Any(W => Wanted.Contains(W, StringComparison.OrdinalIgnoreCase)) ? "blocked_name"
                    : Wanted == Me.Name ? "unchanged"
                    : State.Accounts.Any(A => A != Me && string.Equals(A.Name, Wanted, StringComparison.OrdinalIgnoreCase)) ? "taken"
                    : "changed";
                if (Status == "changed") Me.Name = Wanted;
                return Json(new JsonObject
                {
                    ["status"] = Status, ["displayName"] = Me.Name, ["availableAt"] = DateTime.UtcNow.ToString("o")
                });
            }
        });

        App.MapGet("/api/v1/build", () =>
        {
            byte[] Archive = State.BrokenArchive ? State.ArchiveWithoutGame : State.Archive;
            return Json(new JsonObject
            {
                ["available"] = State.BuildAvailable, ["url"] = "/builds/Dorvirex-8.51.zip",
                ["size"] = State.AdvertisedBuildSize ?? Archive.Length
            });
        });

        App.MapGet("/builds/Dorvirex-8.51.zip", ServeArchive(State));

        App.MapGet("/paks/manifest.json", () => Json(new JsonObject
        {
            ["paks"] = Array(State.Paks.Select(P => new JsonObject
            {
                ["name"] = P.Name, ["url"] = $"https://builds.launcher.example/paks/{P.Name}",
                ["sha256"] = P.ListedSha256, ["size"] = P.Content.Length
            }))
        }));

        App.MapGet("/paks/{File}", (string File) =>
        {
            Pak Pak = State.Paks.FirstOrDefault(P => P.Name == File);
            Pak Signed = State.Paks.FirstOrDefault(P => Path.ChangeExtension(P.Name, ".sig") == File);
            return Pak != null ? Results.File(Pak.Content, "application/octet-stream")
                : Signed != null ? Results.File(BackendState.Bytes(File, 512), "application/octet-stream")
                : Results.NotFound();
        });
    }

    // The archive, from the byte a Range header asks for (206), in chunks with the pause a test set.
    static RequestDelegate ServeArchive(BackendState State) => async Context =>
    {
        byte[] Archive = State.BrokenArchive ? State.ArchiveWithoutGame : State.Archive;
        string Range = Context.Request.Headers.Range.ToString();
        State.LastArchiveRange = Range;
        bool Drop;
        lock (State) { Drop = State.ArchiveDrops > 0; if (Drop) State.ArchiveDrops--; }

        long From = 0;
        Match Asked = Regex.Match(Range, @"^bytes=(\d+)-$");
        if (Asked.Success)
        {
            From = long.Parse(Asked.Groups[1].Value);
            if (From >= Archive.Length)
            {
                Context.Response.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                return;
            }
            Context.Response.StatusCode = StatusCodes.Status206PartialContent;
            Context.Response.Headers.ContentRange = $"bytes {From}-{Archive.Length - 1}/{Archive.Length}";
        }

        Context.Response.ContentType = "application/zip";
        Context.Response.ContentLength = Archive.Length - From;
        for (long At = From; At < Archive.Length; At += 65536)
        {
            await Context.Response.Body.WriteAsync(Archive.AsMemory((int)At, (int)Math.Min(65536, Archive.Length - At)), Context.RequestAborted);
            await Context.Response.Body.FlushAsync(Context.RequestAborted);
            if (State.ArchiveChunkDelayMs > 0) await Task.Delay(State.ArchiveChunkDelayMs, Context.RequestAborted);
            if (Drop) { Context.Abort(); return; }
        }
    };

    // A form post signed in with email and password; Invalid when they match no account.
    static void MapSignedIn(WebApplication App, BackendState State, string Path, Func<Account, IFormCollection, JsonObject> Answer) =>
        MapSignedIn(App, State, Path, (Me, Form, _) => Answer(Me, Form));

    static void MapSignedIn(WebApplication App, BackendState State, string Path, Func<Account, IFormCollection, string, JsonObject> Answer)
    {
        App.MapPost(Path, async (HttpContext Context) =>
        {
            IFormCollection Form = await Context.Request.ReadFormAsync();
            lock (State)
            {
                Account Me = State.Find(Form["email"], Form["password"]);
                return Json(Me == null
                    ? new JsonObject { ["status"] = "Invalid" }
                    : Answer(Me, Form, Context.Request.RouteValues["Action"] as string));
            }
        });
    }

    static JsonArray People(BackendState State, IEnumerable<string> Ids, bool WithActivity) =>
        Array(Ids.Select(State.ById).Where(A => A != null).Select(A => new JsonObject
        {
            ["id"] = A.Id, ["name"] = A.Name, ["skin"] = A.Skin, ["activity"] = WithActivity ? A.Activity : "offline"
        }));

    static JsonObject OfferJson(Offer Offer, Account Me) => new()
    {
        ["offerId"] = Offer.OfferId, ["name"] = Offer.Name, ["rarity"] = Offer.Rarity, ["price"] = Offer.Price,
        ["owned"] = Offer.Items.All(I => Me.Owned.Contains(I.Id)),
        ["icon"] = $"https://api.dorvirex.example/icons/{Offer.Items[0].Id}.png",
        ["itemCount"] = Offer.Items.Count,
        ["itemIcons"] = Array(Offer.Items.Select(I => JsonValue.Create($"https://api.dorvirex.example/icons/{I.Id}.png"))),
        ["itemDetails"] = Array(Offer.Items.Select(I => new JsonObject
        {
            ["id"] = I.Id, ["name"] = I.Name, ["type"] = I.Type, ["rarity"] = I.Rarity, ["owned"] = Me.Owned.Contains(I.Id),
            ["icon"] = $"https://api.dorvirex.example/icons/{I.Id}.png"
        }))
    };

    static JsonArray Array(IEnumerable<JsonNode> Items) => new(Items.ToArray());

    static IResult Json(JsonObject Body) => Results.Content(Body.ToJsonString(), "application/json");
}
