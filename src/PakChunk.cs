using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

internal class PakChunk
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    private static string PakDir =>
        GlobalSettings.Options.FortnitePath + "\\FortniteGame\\Content\\Paks\\";

    // Manifest-driven pak sync: downloads every listed pak that is missing or
    // outdated and prunes managed paks no longer listed.
    public static async Task DorvirexPak()
    {
        try
        {
            JObject manifest;
            try
            {
                string json = await Http.GetStringAsync(
                    $"{Definitions.PakCdnBase}/manifest.json?v={DateTime.UtcNow.Ticks}");
                manifest = JObject.Parse(json);
            }
            catch
            {
                return; // offline - keep whatever paks we already have
            }

            if (!(manifest["paks"] is JArray paks)) return;

            var wanted = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (JToken entry in paks)
            {
                string name = (string)entry["name"];
                string url = (string)entry["url"];
                string sha = ((string)entry["sha256"] ?? "").ToLowerInvariant();
                long size = (long?)entry["size"] ?? 0;
                if (string.IsNullOrEmpty(name)
                    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    continue;
                if (!name.StartsWith("pakchunk_Dorvirex", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("pakchunk9", StringComparison.OrdinalIgnoreCase))
                    continue;
                wanted.Add(name);

                string dest = PakDir + name;

                // Already current: same size + hash -> skip the download.
                try
                {
                    if (File.Exists(dest)
                        && new FileInfo(dest).Length == size
                        && (sha.Length != 64 || Sha256(dest) == sha))
                        continue;
                }
                catch
                {
                }

                try
                {
                    string tmp = Path.Combine(Path.GetTempPath(), "dorvirex-pak-" + name);
                    using (Stream src = await Http.GetStreamAsync(url))
                    using (FileStream dst = File.Create(tmp))
                        await src.CopyToAsync(dst);

                    var downloaded = new FileInfo(tmp);
                    if (downloaded.Length != size
                        || (sha.Length == 64 && Sha256(tmp) != sha))
                    {
                        File.Delete(tmp);
                        continue;
                    }

                    Directory.CreateDirectory(PakDir);
                    File.Copy(tmp, dest, overwrite: true);
                    File.Delete(tmp);

                    // Fetch the sidecar signature; failing to fetch it is non-fatal.
                    try
                    {
                        string sigUrl = url.Substring(0, url.Length - 4) + ".sig";
                        string sigDest = dest.Substring(0, dest.Length - 4) + ".sig";
                        if (File.Exists(sigDest))
                            File.SetAttributes(sigDest, FileAttributes.Normal);
                        using Stream s = await Http.GetStreamAsync(sigUrl);
                        using FileStream d = File.Create(sigDest);
                        await s.CopyToAsync(d);
                    }
                    catch
                    {
                    }
                }
                catch (Exception)
                {
                    try { File.Delete(Path.Combine(Path.GetTempPath(), "dorvirex-pak-" + name)); }
                    catch { }
                }
            }

            // Prune managed paks (and their sigs) that are no longer in
            // the manifest.
            if (Directory.Exists(PakDir))
            {
                foreach (string pattern in new[] { "pakchunk_Dorvirex*", "pakchunk9*" })
                {
                    foreach (string f in Directory.GetFiles(PakDir, pattern))
                    {
                        string fn = Path.GetFileName(f);
                        if (wanted.Contains(fn)) continue;
                        if (fn.EndsWith(".sig", StringComparison.OrdinalIgnoreCase)
                            && wanted.Contains(fn.Substring(0, fn.Length - 4) + ".pak"))
                            continue;
                        try
                        {
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // network / fs hiccup - keep whatever already exists
        }
    }

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    // No-op; kept because the launcher still calls it.
    public static async Task BubbleBuilds()
    {
        await Task.CompletedTask;
    }
}
