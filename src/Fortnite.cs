using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FortniteLauncher.Pages;

internal class Fortnite
{
    private const string Arguments =
        "-epicapp=Fortnite -epicenv=Prod -epiclocale=en-us -epicportal -skippatchcheck -nobe -fromfl=eac -fltoken=3db3ba5dcbd2e16703f3978d";

    private static readonly List<Process> Helpers = new();
    private static Process Client;

    public static bool GameRunning { get; private set; }

    /// <summary>The processes of the running game: the client and its suspended helpers.</summary>
    public static List<Process> Started()
    {
        lock (Helpers)
            return Client == null ? Helpers.ToList() : Helpers.Append(Client).ToList();
    }

    /// <summary>
    /// Brings the required files up to date, starts the helpers the 8.51 client needs, then the
    /// client itself. A start that fails is reported through the play page's warning.
    /// </summary>
    public static async Task Launch()
    {
        try
        {
            await RequiredFilesDownloader.Download();

            string Args = $"{Arguments} -AUTH_LOGIN={GlobalSettings.Options.Email} -AUTH_PASSWORD={GlobalSettings.Options.Password} -AUTH_TYPE=epic";

            // The client quits when its launcher and anticheat processes are missing, so the
            // ones the install holds are started and frozen.
            foreach (GamePaths.Executables Helper in new[] { GamePaths.Executables.FortniteLauncher, GamePaths.Executables.FortniteEAC, GamePaths.Executables.FortniteBE })
            {
                string HelperPath = Helper.Process();
                if (!File.Exists(HelperPath))
                    continue;

                Process HelperProcess = Process.Start(new ProcessStartInfo(HelperPath, Args) { UseShellExecute = false });
                lock (Helpers)
                    Helpers.Add(HelperProcess);
                Suspend(HelperProcess);
            }

            string ClientPath = GamePaths.Executables.FortniteClient.Process();
            Process Game = Process.Start(new ProcessStartInfo(ClientPath, Args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(ClientPath)
            });

            lock (Helpers)
                Client = Game;
            GameRunning = true;
            LaunchStatusService.OnGameOpened();

            // Raised straight away when the client has already exited.
            Game.EnableRaisingEvents = true;
            Game.Exited += (_, _) => OnClientExited(Game);
        }
        catch (Exception Error)
        {
            EndHelpers();
            GameRunning = false;
            LaunchStatusService.OnGameClosed();
            PlayPage.SetWarning($"Fortnite couldn't start: {Error.Message}");
        }
    }

    /// <summary>Ends the game when the launcher quits.</summary>
    public static void ShutdownWithGame()
    {
        // The helpers are among the processes ended; OnClientExited then forgets them.
        Processes.ForceCloseFortnite();
        GameRunning = false;
    }

    private static void OnClientExited(Process Game)
    {
        lock (Helpers)
        {
            if (Client != Game)
                return;
            Client = null;
        }

        EndHelpers();
        GameRunning = false;
        LaunchStatusService.OnGameClosed();
    }

    private static void EndHelpers()
    {
        List<Process> Ending;
        lock (Helpers)
        {
            Ending = Helpers.ToList();
            Helpers.Clear();
        }

        foreach (Process Helper in Ending)
        {
            try { Helper.Kill(true); }
            catch { }
        }
    }

    // Freezes every thread of a helper, so it stays present without doing anything.
    private static void Suspend(Process Target)
    {
        foreach (ProcessThread Thread in Target.Threads)
        {
            IntPtr Handle = OpenThread(0x0002, false, (uint)Thread.Id);
            if (Handle == IntPtr.Zero)
                continue;

            SuspendThread(Handle);
            CloseHandle(Handle);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenThread(uint DesiredAccess, bool InheritHandle, uint ThreadId);

    [DllImport("kernel32.dll")]
    private static extern uint SuspendThread(IntPtr Thread);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr Handle);
}
