// Stand-in for the Dorvirex game server: its in-memory state, seeded from seed.json.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorvirexBackend;

public class Account
{
    public string Id { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public string Status { get; set; }
    public string Activity { get; set; }
    public int Vbucks { get; set; }
    public int Wins { get; set; }
    public int Level { get; set; }
    public int Tier { get; set; }
    public HashSet<string> Owned { get; set; } = new();
    public HashSet<string> Friends { get; } = new();
    public HashSet<string> Incoming { get; } = new(); // ids of accounts that asked to be friends
    public HashSet<string> Blocked { get; } = new();
    public string Skin => $"https://api.dorvirex.example/skins/{Id}.png";
}

public class OfferItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string Rarity { get; set; }
}

public class Offer
{
    public string OfferId { get; set; }
    public string Section { get; set; }
    public string Name { get; set; }
    public string Rarity { get; set; }
    public int Price { get; set; }
    public List<OfferItem> Items { get; set; } = new();
}

public class Message
{
    public string From;
    public string To;
    public string Text;
    public bool Read;
}

public class Pak
{
    public string Name { get; set; }
    public int Size { get; set; }
    public byte[] Content;
    public string ListedSha256; // what the manifest says; a test may make it wrong
}

public class BackendState
{
    public string LatestLauncher { get; set; }
    public string MinimumLauncher { get; set; }
    public string InviteUrl { get; set; }
    public List<string> BlockedWords { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<Offer> Offers { get; set; } = new();
    public List<Pak> Paks { get; set; } = new();
    public List<Message> Messages { get; } = new();

    // Switches a test may set: every request dropped, the build withdrawn or advertised at another
    // size, the archive without the game folders, a pause between archive chunks, and a number of
    // archive requests that break off after their first chunk.
    public bool Down;
    public bool BuildAvailable = true;
    public long? AdvertisedBuildSize;
    public bool BrokenArchive;
    public int ArchiveChunkDelayMs;
    public int ArchiveDrops;

    public string LastArchiveRange; // the Range header of the newest archive request
    public readonly DateTime StartedAt = DateTime.UtcNow;
    public byte[] Archive;
    public byte[] ArchiveWithoutGame;
    public byte[] Installer;

    public static BackendState Load()
    {
        using Stream Seed = typeof(BackendState).Assembly.GetManifestResourceStream("seed.json");
        BackendState State = JsonSerializer.Deserialize<BackendState>(Seed, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        foreach (Pak Pak in State.Paks)
        {
            Pak.Content = Bytes(Pak.Name, Pak.Size);
            Pak.ListedSha256 = Convert.ToHexString(SHA256.HashData(Pak.Content)).ToLowerInvariant();
        }
        State.Archive = MakeArchive(true);
        State.ArchiveWithoutGame = MakeArchive(false);
        State.Installer = Bytes("DorvirexLauncherSetup", 300_000);
        return State;
    }

    public Account Find(string Email, string Password) =>
        Accounts.FirstOrDefault(A => string.Equals(A.Email, Email?.Trim(), StringComparison.OrdinalIgnoreCase) && A.Password == Password);

    public Account ById(string Id) => Accounts.FirstOrDefault(A => A.Id == Id);

    /// <summary>Repeatable content for a generated file: the same name always gives the same bytes.</summary>
    public static byte[] Bytes(string Name, int Size)
    {
        byte[] Data = new byte[Size];
        new Random(BitConverter.ToInt32(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Name))) ^ Size).NextBytes(Data);
        return Data;
    }

    // The build archive: one top folder holding Engine/ and FortniteGame/ (or, broken, neither).
    static byte[] MakeArchive(bool WithGame)
    {
        string[] Files = WithGame
            ? new[] { "Engine/Binaries/ThirdParty/Vivox/Win64/readme.txt", "FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe",
                      "FortniteGame/Content/Paks/pakchunk0-WindowsClient.pak" }
            : new[] { "Readme.txt", "Content/pakchunk0-WindowsClient.pak" };

        using MemoryStream Output = new();
        using (ZipArchive Zip = new(Output, ZipArchiveMode.Create))
        {
            foreach (string File in Files)
            {
                using Stream Entry = Zip.CreateEntry("++Fortnite+Release-8.51-CL-6165369/" + File, CompressionLevel.NoCompression).Open();
                Entry.Write(Bytes(File, File.EndsWith(".pak") ? 3_000_000 : 4_000));
            }
        }
        return Output.ToArray();
    }
}
