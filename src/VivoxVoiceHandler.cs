using System;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;

internal class VivoxVoiceHandler
{
    private const string EmbeddedName = "Dorvirex.Vivox.dll";

    private static string GamePath => GlobalSettings.Options.FortnitePath;

    public static async Task DownloadFile()
    {
        string dir = GamePath + "\\Engine\\Binaries\\ThirdParty\\Vivox\\Win64\\";
        string dest = dir + "vivoxsdk_x64.dll";

        if (!Directory.Exists(dir)) return; // game not installed yet

        try
        {
            byte[] embedded;
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(EmbeddedName))
            {
                if (s == null) return;
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                embedded = ms.ToArray();
            }

            // Already current (same bytes) -> skip a pointless rewrite.
            if (File.Exists(dest))
            {
                byte[] inDest = File.ReadAllBytes(dest);
                if (System.MemoryExtensions.AsSpan(inDest).SequenceEqual(embedded))
                {
                    await Task.CompletedTask; return;
                }
                File.SetAttributes(dest, FileAttributes.Normal);
            }

            File.WriteAllBytes(dest, embedded);
        }
        catch
        {
            // Game file may be locked while it is running.
        }

        await Task.CompletedTask;
    }
}
