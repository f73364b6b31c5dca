/*
 * Shows the game's install state and drives the installer from its buttons. PageLoaded subscribes
 * to GameInstaller.Changed and PageUnloaded unsubscribes; each change is queued onto the UI
 * thread, where Render redraws the whole page. Render works from GameInstaller.State, the
 * installer's progress figures and whether the saved game path is valid. The click handlers pause,
 * resume, start or cancel the installer, or save an existing folder to the settings. Settings
 * changes call Render directly, since they raise no installer event. Both folder buttons go
 * through PickFolder, which falls back to a typed path when the picker can't open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace FortniteLauncher.Pages;

public sealed partial class DownloadsPage : Page
{
    public DownloadsPage()
    {
        InitializeComponent();
    }

    // --- Live state, so wandering away from the page doesn't lose the download.

    private void PageLoaded(object Sender, RoutedEventArgs Event)
    {
        // Subscribing here and unsubscribing on unload stops the installer's event from keeping a
        // page alive after it has left; rendering at once shows progress made while the page was
        // away.
        GameInstaller.Changed += OnInstallerChanged;
        Render();
    }

    private void PageUnloaded(object Sender, RoutedEventArgs Event)
    {
        GameInstaller.Changed -= OnInstallerChanged;
    }

    private void OnInstallerChanged()
    {
        // Changed may be raised off the UI thread, so Render is queued on the page's dispatcher
        // rather than run in place.
        DispatcherQueue.TryEnqueue(Render);
    }

    // Brushes come from the application resources; resolving them here keeps
    // Render the single place that draws the page.

    private static Brush Res(string Key)
    {
        // The cast is unguarded, so each key passed in must name a Brush resource.
        return (Brush)Application.Current.Resources[Key];
    }

    private void Render()
    {
        // Read once so every decision in this pass uses the same phase, even if the installer
        // moves on while rendering.
        GameInstaller.Phase Phase = GameInstaller.State;
        bool Installed = PathHelper.IsPathValid(GlobalSettings.Options.FortnitePath);
        bool Busy = Phase == GameInstaller.Phase.Checking || Phase == GameInstaller.Phase.Downloading
                    || Phase == GameInstaller.Phase.Extracting;
        bool Paused = Phase == GameInstaller.Phase.Paused;

        // A running or paused job wins over an existing install, and the path shown is the job's
        // target, not the saved path.
        if (Busy || Paused)
        {
            StateDot.Fill = Res(Paused ? "YellowBrush" : "BlueBrush");
            StateText.Text = Phase switch
            {
                GameInstaller.Phase.Checking => "Getting ready",
                GameInstaller.Phase.Extracting => "Unpacking",
                GameInstaller.Phase.Paused => $"Paused at {GameInstaller.Percent:0}%",
                _ => "Downloading"
            };
            // InstallDir may be null before the first start; the empty string makes Path.Combine
            // return just the folder name.
            PathText.Text = Path.Combine(GameInstaller.InstallDir ?? "", GameInstaller.FolderName);
        }
        else if (Installed)
        {
            StateDot.Fill = Res("GreenBrush");
            StateText.Text = "Installed and ready";
            PathText.Text = GlobalSettings.Options.FortnitePath;
        }
        else
        {
            StateDot.Fill = Res("FaintBrush");
            StateText.Text = "Not installed";
            PathText.Text = "";
        }

        // Each label names what a click will do, matching the cases in PrimaryClicked.
        PrimaryButton.Content = Phase switch
        {
            GameInstaller.Phase.Checking => "STARTING",
            GameInstaller.Phase.Downloading => "PAUSE",
            GameInstaller.Phase.Extracting => "UNPACKING",
            GameInstaller.Phase.Paused => "RESUME",
            _ => Installed ? "PLAY" : "DOWNLOAD"
        };
        // Checking and Extracting have no action to offer, and PrimaryClicked ignores clicks in
        // those phases anyway.
        PrimaryButton.IsEnabled = Phase != GameInstaller.Phase.Checking && Phase != GameInstaller.Phase.Extracting;

        LocateButton.Visibility = (Busy || Paused) ? Visibility.Collapsed : Visibility.Visible;
        LocateButton.Content = Installed ? "CHANGE FOLDER" : "USE EXISTING FOLDER";
        // Cancel is hidden while unpacking, so only a download or a paused job can be stopped.
        CancelButton.Visibility = (Busy && Phase != GameInstaller.Phase.Extracting) || Paused
            ? Visibility.Visible : Visibility.Collapsed;
        UninstallButton.Visibility = (Installed && !Busy && !Paused) ? Visibility.Visible : Visibility.Collapsed;
        OpenFolderButton.Visibility = (Installed && !Busy && !Paused) ? Visibility.Visible : Visibility.Collapsed;
        ProgressPanel.Visibility = (Busy || Paused) ? Visibility.Visible : Visibility.Collapsed;

        if (Busy || Paused)
        {
            PhaseText.Text = Phase switch
            {
                GameInstaller.Phase.Extracting => "UNPACKING",
                GameInstaller.Phase.Paused => "PAUSED",
                GameInstaller.Phase.Checking => "CONNECTING",
                _ => "DOWNLOADING"
            };
            // No percentage exists while connecting, so the bar animates instead of showing a
            // value.
            Bar.IsIndeterminate = Phase == GameInstaller.Phase.Checking;
            Bar.Value = GameInstaller.Percent;
            Bar.ShowPaused = Paused;
            PercentText.Text = $"{GameInstaller.Percent:0}%";
            // A Total of zero means the size isn't known yet, so only the amount downloaded is
            // shown.
            AmountText.Text = GameInstaller.Total > 0
                ? DorvirexApi.FormatBytes(GameInstaller.Done) + " of " + DorvirexApi.FormatBytes(GameInstaller.Total)
                : DorvirexApi.FormatBytes(GameInstaller.Done);

            // Requiring a positive speed keeps the time-left division from dividing by zero.
            if (Busy && GameInstaller.Speed > 0)
            {
                string Remaining = "";
                if (GameInstaller.Total > 0)
                {
                    // For example, 6,000,000,000 bytes left at 50,000,000 bytes per second gives
                    // 120 seconds, which TimeLeft shows as "2 min left".
                    var Seconds = (GameInstaller.Total - GameInstaller.Done) / GameInstaller.Speed;
                    Remaining = " · " + TimeLeft(Seconds);
                }

                SpeedText.Text = DorvirexApi.FormatBytes(GameInstaller.Speed) + "/s" + Remaining;
            }
            else
            {
                SpeedText.Text = Paused ? "Press Resume to continue" : "";
            }
        }
    }

    private static string TimeLeft(double Seconds)
    {
        // A speed that rounds to zero makes this NaN or infinite, which would read
        // as an absurd countdown — say nothing rather than something wrong.
        if (double.IsNaN(Seconds) || double.IsInfinity(Seconds)) return "";
        // Minutes are rounded up, so 90 seconds reads "2 min left"; from an hour on, 5400 seconds
        // reads "1h 30m left".
        if (Seconds < 60) return "under a minute left";
        if (Seconds < 3600) return $"{Math.Ceiling(Seconds / 60)} min left";
        return $"{(int)(Seconds / 3600)}h {(int)((Seconds % 3600) / 60)}m left";
    }

    private async void PrimaryClicked(object Sender, RoutedEventArgs Event)
    {
        // Only Downloading, Paused and Idle lead to an action; every other phase returns without
        // doing anything.
        switch (GameInstaller.State)
        {
            case GameInstaller.Phase.Downloading:
                GameInstaller.Pause();
                return;
            case GameInstaller.Phase.Paused:
                // Resuming reuses the directory of the paused job rather than asking again.
                await GameInstaller.Start(GameInstaller.InstallDir);
                return;
            case GameInstaller.Phase.Idle:
                break;
            default:
                return;
        }

        // Idle — either play an existing install or start a fresh one.
        if (PathHelper.IsPathValid(GlobalSettings.Options.FortnitePath))
        {
            // With a valid install already saved, the primary button only navigates to the play
            // page.
            MainShellPage.GoTo("Play");
            return;
        }

        string Folder = await PickFolder("Install here");
        // A null folder means the user cancelled, so nothing starts.
        if (Folder == null) return;

        // Someone who's already got the game extracted shouldn't download it again.
        string Existing = PathHelper.FindValidInstallationPath(Folder);
        if (Existing != null)
        {
            UseInstall(Existing);
            return;
        }

        await GameInstaller.Start(Folder);
    }

    // For people who already extracted their own copy. Accepts either the folder that
    // holds it or the folder above it, since those are the two they tend to pick.
    private async void LocateClicked(object Sender, RoutedEventArgs Event)
    {
        string Folder = await PickFolder("Select Folder");
        if (Folder == null) return;

        // A picked path ending in an archive extension gets an explanation instead of a failed
        // search.
        if (new[] { ".rar", ".zip", ".7z" }.Any(Ext =>
                Folder.EndsWith(Ext, StringComparison.OrdinalIgnoreCase)))
        {
            await DialogService.ShowSimpleDialog("That looks like a compressed file. Extract it first, then pick the extracted folder.", "Extract it first");
            return;
        }

        // Tries the picked folder first, then each folder directly inside it.
        string GamePath = PathHelper.FindValidInstallationPath(Folder) ?? FindBelow(Folder);
        if (GamePath == null)
        {
            await DialogService.ShowSimpleDialog("That folder doesn't have Fortnite in it. Pick the folder that contains both FortniteGame and Engine.", "Not a Fortnite folder");
            return;
        }

        UseInstall(GamePath);
    }

    private void UseInstall(string GamePath)
    {
        GlobalSettings.Options.FortnitePath = GamePath;
        // Persisted right away, and rendered directly because no installer event fires for a
        // settings change.
        UserSettings.SaveSettings();
        Render();
    }

    // Picked the folder above the install rather than the install itself.
    private static string FindBelow(string Root)
    {
        try
        {
            // Searches one level deep only and returns the first valid folder in enumeration
            // order.
            foreach (string Directory in System.IO.Directory.EnumerateDirectories(Root))
            {
                if (PathHelper.IsPathValid(Directory)) return Directory;
            }
        }
        catch
        {
            // Unreadable folder — nothing below it to find.
        }

        return null;
    }

    // One folder-picking path for both buttons. A desktop app has no "current window"
    // for the picker to anchor to, so the window handle is what makes it actually open.
    private async Task<string> PickFolder(string CommitText)
    {
        var Picker = new FolderPicker
        {
            CommitButtonText = CommitText,
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            ViewMode = PickerViewMode.List
        };
        Picker.FileTypeFilter.Add("*");
        // Without the window handle the picker has no owner in a desktop app and fails to open.
        InitializeWithWindow.Initialize(Picker, MainWindow.Handle);

        // A throw inside an async void click lands on the dispatcher, so a failing
        // picker is contained here.
        String Picked;
        try
        {
            // A dismissed picker yields null, which callers treat as a cancel.
            Picked = (await Picker.PickSingleFolderAsync())?.Path;
        }
        catch (Exception)
        {
            // No picker in this environment — asking for a path beats doing nothing.
            var Typed = await DialogService.TextInputDialog(
                "Choose folder",
                "The file picker couldn't open on this PC. Type or paste the path to your Fortnite 8.51 folder instead.",
                @"D:\FortniteBuilds\++Fortnite+Release-8.51-CL-6165369",
                "Use this folder");

            if (Typed == null) return null;

            // A typed path is checked only for existence, not for holding a game install.
            if (!Directory.Exists(Typed))
            {
                await DialogService.ShowSimpleDialog("That folder doesn't exist: " + Typed, "Error");
                return null;
            }

            return Typed;
        }

        return Picked;
    }

    private async void CancelClicked(object Sender, RoutedEventArgs Event)
    {
        // Cancels only after the user confirms.
        if (await DialogService.YesOrNoDialog("Stop the download and delete what's been downloaded so far?", "Cancel download"))
            GameInstaller.Cancel();
    }

    private void OpenFolderClicked(object Sender, RoutedEventArgs Event)
    {
        try
        {
            // Shell execute opens the folder with the system's default handler instead of running
            // it.
            Process.Start(new ProcessStartInfo { FileName = GlobalSettings.Options.FortnitePath, UseShellExecute = true });
        }
        catch
        {
            // No shell to open the folder with.
        }
    }

    private async void UninstallClicked(object Sender, RoutedEventArgs Event)
    {
        // Read once, since the setting is emptied below.
        String GamePath = GlobalSettings.Options.FortnitePath;
        if (!await DialogService.YesOrNoDialog(
                $"Delete Fortnite 8.51 from {GamePath}? The launcher stays installed. This can't be undone.",
                "Uninstall Fortnite"))
        {
            return;
        }

        try
        {
            UninstallButton.IsEnabled = false;
            // The recursive delete runs off the UI thread; if it throws, the saved path is left
            // unchanged.
            await Task.Run(() => System.IO.Directory.Delete(GamePath, true));
            GlobalSettings.Options.FortnitePath = string.Empty;
            UserSettings.SaveSettings();
        }
        catch (Exception Exception)
        {
            await DialogService.ShowSimpleDialog("Couldn't remove it: " + Exception.Message, "Error");
        }
        finally
        {
            UninstallButton.IsEnabled = true;
            // Runs on success and failure alike, so the button is usable again and the page
            // matches the saved path.
            Render();
        }
    }
}
