using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FortniteLauncher.Pages;

/// <summary>Shows update progress while a newer release installs, then hands back to
/// the login screen.</summary>
public sealed partial class UpdatePage : Page
{
    private DateTime _started;   // when the download began, for rate + time-left

    public UpdatePage() { InitializeComponent(); }

    private void PageLoaded(object sender, RoutedEventArgs e) => Updater.CheckAndApply(this);

    /// <summary>
    /// Marshals to the UI thread, so the updater may call this from any thread.
    /// </summary>
    public void SetStatus(string status, string version = "")
        => DispatcherQueue.TryEnqueue(() => { StatusText.Text = status; VersionText.Text = version; });

    /// <summary>Download progress → a bar plus transfer, rate and time.</summary>
    public void Report(long done, long total) => DispatcherQueue.TryEnqueue(() =>
    {
        Bar.Visibility = DetailText.Visibility = Visibility.Visible;
        // Set on the first progress report and never reset, so elapsed time, rate and time left
        // all count from that first report.
        if (_started == default) _started = DateTime.UtcNow;
        if (total > 0)
            Bar.Value = Math.Clamp(done * 100.0 / total, 0, 100);
        // A total of zero or less means the size is unknown: the bar turns indeterminate and keeps
        // its last value.
        Bar.IsIndeterminate = total <= 0;
        double elapsed = (DateTime.UtcNow - _started).TotalSeconds;
        string timer = TimeSpan.FromSeconds(elapsed).ToString(@"m\:ss");
        string text = total > 0
            ? $"{DorvirexApi.FormatBytes(done)} of {DorvirexApi.FormatBytes(total)}"
            : DorvirexApi.FormatBytes(done);
        // Waiting 1.5 s avoids wild rates from tiny elapsed times.
        if (elapsed >= 1.5 && done > 0)
        {
            double rate = done / elapsed;   // bytes/sec over the whole time so far
            text += $"  ·  {DorvirexApi.FormatBytes((long)rate)}/s";
            if (total > done && rate > 0)
            {
                // For example, 30 MB done in 10 s gives 3 MB/s, so 60 MB remaining shows "~20s
                // left".
                var left = TimeSpan.FromSeconds((total - done) / rate);
                text += $"  ·  ~{(left.TotalMinutes >= 1 ? left.ToString(@"m\:ss") : $"{left.TotalSeconds:0}s")} left";
            }
        }
        DetailText.Text = $"{text}  ·  {timer}";
    });

    /// <summary>Shows the restart notice with a full bar.</summary>
    public void Applying() => DispatcherQueue.TryEnqueue(() =>
    {
        StatusText.Text = "Restarting Dorvirex…";
        Bar.Value = 100;
        Bar.IsIndeterminate = false;
        DetailText.Visibility = Visibility.Collapsed;   // text would otherwise go stale
    });

    public void Fail(string message) => DispatcherQueue.TryEnqueue(() =>
    {
        StatusText.Text = "Couldn't update";
        VersionText.Text = message;
        Bar.Visibility = DetailText.Visibility = Visibility.Collapsed;
        ContinueButton.Visibility = Visibility.Visible;   // never strands the user
    });

    /// <summary>
    /// Does nothing if ShellFrame is null.
    /// </summary>
    public void Finish() => DispatcherQueue.TryEnqueue(()
        => MainWindow.ShellFrame?.Navigate(typeof(LoginPage)));

    private void Continue_Click(object sender, RoutedEventArgs e) => Finish();
}
