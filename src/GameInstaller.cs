using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;

/// <summary>
/// In-launcher Fortnite 8.51 downloader. The build archive is fetched from the launcher's API and
/// extracted into the chosen folder. Downloads are resumable: an interrupted download picks up
/// from the byte it stopped at instead of starting over.
/// </summary>
internal static partial class GameInstaller
{
    public const string FolderName = "Dorvirex 8.51"; // the build.zip root folder
    const string PartName = "Dorvirex-8.51.zip.part"; // the download while it's still in progress

    /// <summary>
    /// Pause and Cancel both cancel this same token, and Start's catch decides what happens
    /// afterwards.
    /// </summary>
    static CancellationTokenSource _cts;
    /// <summary>
    /// Set only by Cancel, this tells Start's catch to delete the partial files instead of pausing.
    /// </summary>
    static bool _cancelRequested;

    public enum Phase { Idle, Checking, Downloading, Paused, Extracting }

    public static event Action Changed;

    public static Phase State { get; private set; } = Phase.Idle;
    /// <summary>
    /// Paused is left out on purpose, so Start can resume from it and Cancel can delete files
    /// straight away.
    /// </summary>
    public static bool IsBusy => State == Phase.Downloading || State == Phase.Checking || State == Phase.Extracting;
    public static bool IsExtracting => State == Phase.Extracting;

    // Download progress / extraction progress, bytes.
    public static long Done { get; private set; }
    public static long Total { get; private set; }
    public static double Speed { get; private set; } // bytes/sec, smoothed

    /// <summary>
    /// This is clamped because Done can exceed Total, for example when the server sends more than
    /// the advertised size. An unknown Total gives 0.
    /// </summary>
    public static double Percent => Total > 0 ? Math.Min(100, Done * 100.0 / Total) : 0;
    public static string InstallDir => GlobalSettings.Options?.PendingInstallDir;

    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        // The file length on disk must equal the server's byte offset for Range resume to work, so
        // responses must not be decompressed.
        return new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None })
        {
            // A full build download outlasts any fixed timeout, so only the token stops a request.
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = {
                { "X-Launcher-Version", Definitions.CurrentVersion },
                { "X-Dorvirex-Key", "YOUR_API_KEY" }
            }
        };
    }

    public class BuildInfo
    {
        public bool Available;
        public string Url;
        public long Size;
    }

    class InstallerException : Exception
    {
        public string Title { get; }
        public InstallerException(string Message, string Title) : base(Message) => this.Title = Title;
    }

    /// <summary>Asks the API for the build download.</summary>
    public static async Task<BuildInfo> GetBuild()
    {
        var Data = await DorvirexApi.Get("/api/v1/build");
        var Url = (string)Data["url"] ?? "";
        if (Url.StartsWith("/")) Url = "https://api.launcher-backend.example" + Url;
        // A missing size becomes -1, and every size check below treats values of 0 or less as
        // unknown.
        return new BuildInfo { Available = (bool?)Data["available"] == true, Url = Url, Size = (long?)Data["size"] ?? -1 };
    }

    static string PartPath(string Dir) => Path.Combine(Dir, PartName);
    static string ZipPath(string Dir) => Path.Combine(Dir, "Dorvirex-8.51.zip");

    /// <summary>True when <paramref name="Dir"/> holds a download or archive we haven't finished yet.</summary>
    static bool HasLeftovers(string Dir)
    {
        return !string.IsNullOrEmpty(Dir) && (File.Exists(PartPath(Dir)) || File.Exists(ZipPath(Dir)));
    }

    /// <summary>
    /// Picks up a download that was interrupted by a crash or a dropped connection. The bytes
    /// already on disk are kept, so Start continues from there instead of starting over.
    /// </summary>
    public static void Restore()
    {
        if (State != Phase.Idle || string.IsNullOrEmpty(InstallDir)) return;

        if (!HasLeftovers(InstallDir))
        {
            ClearPending();
            return;
        }

        var Part = PartPath(InstallDir);
        // The part file is read first. A zip without a part file means the download had finished
        // before extraction stopped.
        Done = File.Exists(Part) ? new FileInfo(Part).Length : new FileInfo(ZipPath(InstallDir)).Length;
        // Max keeps Percent at or below 100 when the saved size is 0, -1 or smaller than what is
        // on disk.
        Total = Math.Max(GlobalSettings.Options.PendingInstallSize, Done);
        State = Phase.Paused;
        Notify();
    }

    /// <summary>Stops the running download but keeps the partial file so it can be resumed.</summary>
    public static void Pause()
    {
        // Extraction can't be paused. The paused state itself is set by Start's catch through
        // Restore.
        if (State != Phase.Downloading && State != Phase.Checking) return;
        _cts?.Cancel();
    }

    /// <summary>Stops everything and deletes the partial download.</summary>
    public static void Cancel()
    {
        // While a task is running, deletion is left to Start's catch so the files aren't removed
        // while still open.
        if (IsBusy)
        {
            _cancelRequested = true;
            _cts?.Cancel();
            return;
        }

        RemoveLeftovers();
    }

    static void RemoveLeftovers()
    {
        var Dir = InstallDir;
        if (!string.IsNullOrEmpty(Dir))
        {
            try { File.Delete(PartPath(Dir)); } catch { }
            try { File.Delete(ZipPath(Dir)); } catch { }
        }
        ClearPending();
        State = Phase.Idle;
        Total = Done = 0;
        Speed = 0;
        Notify();
    }

    static void ClearPending()
    {
        GlobalSettings.Options.PendingInstallDir = null;
        GlobalSettings.Options.PendingInstallSize = 0;
        UserSettings.SaveSettings();
    }

    /// <summary>Downloads the build into a "Dorvirex 8.51" folder inside <paramref name="Dir"/> and points the launcher at it.</summary>
    public static async Task Start(string Dir)
    {
        if (IsBusy) return;
        _cts = new CancellationTokenSource();
        _cancelRequested = false;
        var Token = _cts.Token;

        State = Phase.Checking;
        Speed = 0;
        Notify();

        try
        {
            var Build = await GetBuild();
            if (!Build.Available) throw new InstallerException(
                "The game download isn't up yet. If you already have Fortnite 8.51, use \"Use existing folder\" instead.",
                "Download not available");

            Directory.CreateDirectory(Dir);
            // The folder is saved before any bytes arrive, so Restore can find the part file after
            // a crash.
            GlobalSettings.Options.PendingInstallDir = Dir;
            GlobalSettings.Options.PendingInstallSize = Build.Size;
            UserSettings.SaveSettings();

            var Part = PartPath(Dir);
            var Zip = ZipPath(Dir);

            // An existing zip is only ever a finished download, so a failed extraction retries
            // without downloading again.
            if (!File.Exists(Zip))
            {
                // Bytes already in the part file are subtracted from the space needed.
                CheckDiskSpace(Dir, Build.Size, File.Exists(Part) ? new FileInfo(Part).Length : 0);
                await Download(Build, Part, Token);
                // The rename happens only after a complete download, so the zip name always marks
                // a whole archive.
                File.Move(Part, Zip, overwrite: true);
            }

            State = Phase.Extracting;
            Notify();

            var Target = Path.Combine(Dir, FolderName);
            await Task.Run(() => Extract(Zip, Target, Token), Token);

            // The game is accepted either directly in the target folder or one or two levels
            // inside it; store what we actually found.
            var Game = PathHelper.IsPathValid(Target) ? Target : FindGameFolder(Target);
            if (Game == null) throw new InstallerException(
                "The download finished but it doesn't contain the FortniteGame and Engine folders. Let us know in Discord.",
                "Something's off with the build");

            // Done with the archive, no reason to keep it around.
            try { File.Delete(Zip); }
            catch { }

            GlobalSettings.Options.FortnitePath = Game;
            ClearPending();
            State = Phase.Idle;
            Speed = 0;
            Notify();

            await DialogService.ShowSimpleDialog($"Fortnite 8.51 is installed at {Game}. Head to Play and jump in.", "Ready to play");
        }
        catch (OperationCanceledException)
        {
            // State must be Idle first, or Restore's guard returns without doing anything.
            State = Phase.Idle;

            if (_cancelRequested) { _cancelRequested = false; RemoveLeftovers(); return; }

            // Paused: the partial file is on disk, so a Start picks up from there.
            Restore();
            Speed = 0;
            Notify();
        }
        catch (InstallerException E)
        {
            // Leftover files, such as a zip whose extraction failed, make the install resumable
            // rather than lost.
            State = HasLeftovers(Dir) ? Phase.Paused : Phase.Idle;
            Speed = 0;
            Notify();
            await DialogService.ShowSimpleDialog(E.Message, E.Title);
        }
        catch (Exception E)
        {
            State = HasLeftovers(Dir) ? Phase.Paused : Phase.Idle;
            Speed = 0;
            Notify();
            await DialogService.ShowSimpleDialog(
                $"The download stopped: {E.Message}\nPress Resume to pick up where it left off.",
                "Download interrupted");
        }
    }

    static void CheckDiskSpace(string Dir, long Size, long Have)
    {
        if (Size <= 0) return;
        try
        {
            var Drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir)));
            // The archive plus its extracted output both end up on disk at peak.
            var Need = Size - Have + (long)(Size * 1.1);
            if (Drive.AvailableFreeSpace < Need) throw new InstallerException(
                $"You need about {DorvirexApi.FormatBytes(Need)} free on {Drive.Name} but only have {DorvirexApi.FormatBytes(Drive.AvailableFreeSpace)}. Free up some space or pick another drive.",
                "Not enough space");
        }
        catch (InstallerException) { throw; }
        catch { }
    }

    /// <summary>
    /// Repeats DownloadOnce until the archive is whole, each try resuming from the partial file.
    /// Gives up after a few failures in a row; a try that added bytes starts the count again.
    /// Cancellation goes straight out.
    /// </summary>
    static async Task Download(BuildInfo Build, string Part, CancellationToken Token)
    {
        const int MaxFailures = 3;
        int Failures = 0;

        while (true)
        {
            long Before = File.Exists(Part) ? new FileInfo(Part).Length : 0;
            try
            {
                await DownloadOnce(Build, Part, Token);
                return;
            }
            catch (Exception) when (!Token.IsCancellationRequested)
            {
                long After = File.Exists(Part) ? new FileInfo(Part).Length : 0;
                // A try that added bytes counts as the first failure, so only three tries in a row
                // with no progress give up.
                Failures = After > Before ? 1 : Failures + 1;
                if (Failures >= MaxFailures) throw;
            }

            // Waits 1 s, then 2 s. The wait itself can be cancelled.
            await Task.Delay(TimeSpan.FromSeconds(Failures), Token);
        }
    }

    /// <summary>One connection's worth of download, starting from the byte the file ends at and continuing until it ends or fails.</summary>
    static async Task DownloadOnce(BuildInfo Build, string Part, CancellationToken Token)
    {
        long Have = File.Exists(Part) ? new FileInfo(Part).Length : 0;
        // A part file larger than the expected size can't be a prefix of the archive, so the
        // download starts over.
        if (Build.Size > 0 && Have > Build.Size) { File.Delete(Part); Have = 0; }

        Total = Build.Size;
        Done = Have;
        State = Phase.Downloading;
        Notify();

        if (Build.Size > 0 && Have == Build.Size) return; // the partial is already complete

        using var Request = new HttpRequestMessage(HttpMethod.Get, Build.Url);
        if (Have > 0) Request.Headers.Range = new RangeHeaderValue(Have, null);

        using var Response = await Http.SendAsync(Request, HttpCompletionOption.ResponseHeadersRead, Token);
        // A 416 reply to a Range request means the file already holds everything, so it is treated
        // as complete.
        if (Response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && Have > 0) return;
        Response.EnsureSuccessStatusCode();

        // A 200 reply to a Range request carries the whole file, so the part file is overwritten
        // from the start.
        var Append = Have > 0 && Response.StatusCode == HttpStatusCode.PartialContent;
        if (!Append) Have = 0; // the server ignored the range and sent the whole file

        var Length = Response.Content.Headers.ContentLength;
        // A 206 length covers only the remaining bytes, so Have is added back.
        if (Total <= 0 && Length > 0) Total = Have + Length.Value;
        Done = Have;

        await using var Source = await Response.Content.ReadAsStreamAsync(Token);
        await using var Output = new FileStream(Part, Append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read, 1 << 20, true);

        var Buffer = new byte[1 << 20];
        var Clock = Stopwatch.StartNew();
        long WindowBytes = 0;
        double LastTick = 0;

        while (true)
        {
            var Read = await Source.ReadAsync(Buffer, Token);
            if (Read <= 0) break;

            await Output.WriteAsync(Buffer.AsMemory(0, Read), Token);
            Done += Read;
            WindowBytes += Read;

            var Now = Clock.Elapsed.TotalSeconds;
            // Speed updates every half second as a moving average. Example: 10 MB/s and a 20 MB/s
            // window give 13 MB/s.
            if (Now - LastTick >= 0.5)
            {
                var Instant = WindowBytes / (Now - LastTick);
                Speed = Speed <= 0 ? Instant : Speed * 0.7 + Instant * 0.3;
                WindowBytes = 0;
                LastTick = Now;
                Notify();
            }
        }

        // A connection can drop without throwing, which would otherwise extract a half-written archive.
        if (Total > 0 && Done < Total) throw new IOException("the connection closed early");
    }

    /// <summary>Unpacks the archive, reporting bytes written so progress keeps moving through the longest stretch.</summary>
    static void Extract(string Zip, string Target, CancellationToken Token)
    {
        Directory.CreateDirectory(Target);
        // The trailing separator stops a sibling folder whose name starts the same way from
        // passing the prefix check.
        var Prefix = Path.GetFullPath(Target) + Path.DirectorySeparatorChar;

        using var Archive = ZipFile.OpenRead(Zip);
        // Progress counts uncompressed bytes written, not archive bytes.
        Total = Archive.Entries.Sum(E => E.Length);
        Done = 0;
        Speed = 0;
        // This runs on a thread-pool thread, so Changed handlers can't assume the UI thread.
        Notify();

        var Buffer = new byte[1 << 20];
        var Clock = Stopwatch.StartNew();
        long WindowBytes = 0;
        double LastTick = 0;

        foreach (var Entry in Archive.Entries)
        {
            Token.ThrowIfCancellationRequested();

            var Out = Path.GetFullPath(Path.Combine(Target, Entry.FullName));
            // Entries whose path resolves outside Target are skipped. The comparison ignores case
            // to match Windows paths.
            if (!Out.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue; // skip anything that tries to escape the folder

            // An empty Name marks a directory entry.
            if (string.IsNullOrEmpty(Entry.Name)) { Directory.CreateDirectory(Out); continue; }

            Directory.CreateDirectory(Path.GetDirectoryName(Out));
            using var Source = Entry.Open();
            // Create overwrites files left by an earlier extraction that was interrupted.
            using var Dest = new FileStream(Out, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);

            int Read;
            while ((Read = Source.Read(Buffer, 0, Buffer.Length)) > 0)
            {
                Token.ThrowIfCancellationRequested();
                Dest.Write(Buffer, 0, Read);
                Done += Read;
                WindowBytes += Read;

                var Now = Clock.Elapsed.TotalSeconds;
                if (Now - LastTick >= 0.5)
                {
                    var Instant = WindowBytes / (Now - LastTick);
                    Speed = Speed <= 0 ? Instant : Speed * 0.7 + Instant * 0.3;
                    WindowBytes = 0;
                    LastTick = Now;
                    Notify();
                }
            }
        }
    }

    /// <summary>Finds the folder that actually holds the game, since not every build archive puts it at the top.</summary>
    static string FindGameFolder(string Root)
    {
        try
        {
            // Only one and two levels down are searched, and the first match in enumeration order
            // wins.
            foreach (var Dir in Directory.EnumerateDirectories(Root))
            {
                if (PathHelper.IsPathValid(Dir)) return Dir;

                foreach (var Inner in Directory.EnumerateDirectories(Dir))
                    if (PathHelper.IsPathValid(Inner)) return Inner;
            }
        }
        catch { }
        return null;
    }

    static void Notify()
    {
        // A throwing handler must not abort a download or extraction.
        try { Changed?.Invoke(); } catch { }
    }
}
