using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

internal class Processes
{
    /// <summary>
    /// Ends every running game process: the client, its launcher and anticheat helpers, and
    /// whatever Fortnite.Launch started. With bWait it also blocks until they are gone, for
    /// callers that can't await; otherwise the returned task finishes when they are.
    /// </summary>
    public static Task ForceCloseFortnite(bool bWait = true)
    {
        List<Process> Running = Fortnite.Started();
        foreach (GamePaths.Executables Exe in Enum.GetValues<GamePaths.Executables>())
            Running.AddRange(Process.GetProcessesByName(Exe.ProcessName()));

        List<Task> Exits = new();
        foreach (Process Proc in Running)
        {
            try
            {
                if (Proc.HasExited)
                    continue;

                Proc.Kill(true);
                Exits.Add(Proc.WaitForExitAsync());
            }
            catch
            {
                // Already gone, or not ours to end.
            }
        }

        Task AllExited = Task.WhenAll(Exits);
        if (bWait)
            AllExited.Wait(TimeSpan.FromSeconds(10));

        return AllExited;
    }
}
