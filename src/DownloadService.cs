using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace FortniteLauncher
{
    internal class DownloadService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        // Progress text for whoever shows it (the play page's note while it launches).
        public static event Action<string> ProgressChanged;

        /// <summary>
        /// Downloads Url into Directory\FileName, replacing the file only once the download is
        /// whole. A failure is reported through ProgressChanged and leaves the old file alone.
        /// </summary>
        public static async Task File(string Url, string Directory, string FileName)
        {
            string Target = Path.Combine(Directory, FileName);
            string Temp = Target + ".download";

            try
            {
                using HttpResponseMessage Response = await Http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead);
                Response.EnsureSuccessStatusCode();

                long Total = Response.Content.Headers.ContentLength ?? -1;
                long Done = 0;
                int LastPercent = -1;
                Report($"Downloading {FileName}");

                await using (Stream Source = await Response.Content.ReadAsStreamAsync())
                await using (FileStream Output = System.IO.File.Create(Temp))
                {
                    byte[] Buffer = new byte[81920];
                    int Read;
                    while ((Read = await Source.ReadAsync(Buffer)) > 0)
                    {
                        await Output.WriteAsync(Buffer.AsMemory(0, Read));
                        Done += Read;

                        int Percent = Total > 0 ? (int)(Done * 100 / Total) : -1;
                        if (Percent != LastPercent && Percent >= 0)
                        {
                            LastPercent = Percent;
                            Report($"Downloading {FileName} ({Percent}%)");
                        }
                    }
                }

                if (System.IO.File.Exists(Target))
                    System.IO.File.SetAttributes(Target, FileAttributes.Normal);
                System.IO.File.Move(Temp, Target, true);
                Report($"Downloaded {FileName}");
            }
            catch (Exception Error)
            {
                try { System.IO.File.Delete(Temp); }
                catch { }

                Report($"Couldn't download {FileName}: {Error.Message}");
            }
        }

        private static void Report(string Status)
        {
            try { ProgressChanged?.Invoke(Status); }
            catch { }
        }
    }
}
