/*
 * Keeps the play screen's state in static fields (running, launching, note text, warning and last
 * server status), so it outlives any one page instance. Static setters called from elsewhere
 * change that state and then call Refresh, which runs Apply on the UI thread against the current
 * page. Apply draws everything from the stored state: the play button's label, style and spinner,
 * the note (a warning replaces it only when idle), the server card and the game-install card.
 * PlayClicked either closes a running game or checks the installer and game path before launching.
 * Its finally block sets the button back to idle if nothing else did.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Diagnostics;

namespace FortniteLauncher.Pages
{
    public sealed partial class PlayPage : Page
    {
        /// <summary>
        /// Set by the most recently built page; every static setter draws into it, and Refresh does
        /// nothing while it is null.
        /// </summary>
        private static PlayPage _current;
        private static bool _running;
        private static bool _busy;
        private static string _noteTitle = "Ready";
        private static string _noteText = "";
        private static DorvirexApi.ServerStatus _status;
        private static string _warning;

        public PlayPage()
        {
            InitializeComponent();
            _current = this;
            GreetingText.Text = Text.DisplayRandomGreeting().ToUpperInvariant();
            // Progress text only reaches the note while a launch is busy (see
            // OnDownloadProgressChanged). The handler is static and added once, so pages
            // created later neither stay subscribed nor repeat it.
            DownloadService.ProgressChanged -= OnDownloadProgressChanged;
            DownloadService.ProgressChanged += OnDownloadProgressChanged;
        }

        private void PageLoaded(object Sender, RoutedEventArgs Event)
        {
            // The subscription lasts only while the page is loaded. Apply runs at once because
            // setters may have changed the static state while no page was showing.
            GameInstaller.Changed += OnInstallerChanged;
            Apply();
        }

        private void PageUnloaded(object Sender, RoutedEventArgs Event) => GameInstaller.Changed -= OnInstallerChanged;

        public static void SetRunning(bool Running)
        {
            _running = Running;
            // Running or stopped, the launch is over, so busy is cleared here too.
            _busy = false;
            _noteTitle = Running ? "Fortnite is running" : "Ready";
            _noteText = Running ? "Closing the game here ends your match." : "";
            Refresh();
        }

        public static void SetBusy(bool Busy, string Title = null)
        {
            _busy = Busy;
            // A null Title keeps the title already shown, so callers can change busy without
            // replacing the heading.
            if (Title != null)
                _noteTitle = Title;

            // When busy ends and no game is running, the note goes back to the idle text; while a
            // game runs, the note set by SetRunning stays.
            if (!Busy && !_running)
            {
                _noteTitle = "Ready";
                _noteText = "";
            }

            Refresh();
        }

        public static void UpdateGreeting()
        {
            if (_current != null)
                _current.GreetingText.Text = Text.DisplayRandomGreeting().ToUpperInvariant();
        }

        public static void SetNote(string Note)
        {
            // Notes are flattened to one line and null is treated as empty: "Downloading\n 40% "
            // becomes "Downloading  40%".
            _noteText = (Note ?? "").Replace("\n", " ").Trim();
            Refresh();
        }

        public static void SetWarning(string Warning)
        {
            _warning = Warning;
            Refresh();
        }

        public static void UpdateServerStatus(DorvirexApi.ServerStatus Status)
        {
            _status = Status;
            Refresh();
        }

        private static void Refresh()
        {
            // Without a window dispatcher or a page, state is stored but nothing is drawn; the
            // next PageLoaded shows it.
            DispatcherQueue Dispatcher = GlobalSettings.Windows?.DispatcherQueue;
            if (Dispatcher == null || _current == null)
                return;

            if (Dispatcher.HasThreadAccess)
            {
                _current.Apply();
                return;
            }

            // The lambda reads _current when it runs, so it draws into whichever page is current
            // at that moment.
            Dispatcher.TryEnqueue(() => _current.Apply());
        }

        private void Apply()
        {
            // Busy takes priority over running, so the label reads LAUNCHING until SetRunning
            // clears busy.
            PlayLabel.Text = _busy ? "LAUNCHING" : _running ? "CLOSE GAME" : "PLAY";
            PlayRing.IsActive = _busy;
            PlayRing.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
            PlayButton.IsEnabled = !_busy;

            PlayButton.Style = (Style)Application.Current.Resources[_running ? "SecondaryButtonStyle" : "PlayButtonStyle"];
            // Local foreground values are cleared after the style swap so the new style's
            // foreground can show.
            PlayLabel.ClearValue(TextBlock.ForegroundProperty);
            PlayButton.ClearValue(Control.ForegroundProperty);
            // Height and font size are only assigned in the running state.
            if (_running)
            {
                PlayButton.Height = 60;
                PlayButton.FontSize = 30;
            }

            // The warning shows only when idle and not running: with _warning "X" it gives the red
            // title "Couldn't start" and the text "X".
            bool Failed = !_busy && !_running && !string.IsNullOrEmpty(_warning);
            NoteTitle.Text = Failed ? "Couldn't start" : _noteTitle;
            NoteTitle.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[Failed ? "RedBrush" : "InkBrush"];
            NoteText.Text = Failed ? _warning : _noteText;
            // Hiding the text line when empty leaves only the title.
            NoteText.Visibility = string.IsNullOrEmpty(NoteText.Text) ? Visibility.Collapsed : Visibility.Visible;

            // The server card is left as it is until the first status arrives.
            if (_status != null)
            {
                ServerDot.Fill = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[_status.Online ? "GreenBrush" : "RedBrush"];
                ServerValue.Text = _status.Online ? "Online" : "Offline";
                // Example: 2 lobbies and 5 in match give "2 lobby · 5 in match · up " followed by
                // the formatted uptime.
                ServerSub.Text = _status.Online
                    ? $"{_status.Lobbies} lobby · {_status.InMatch} in match · up {DorvirexApi.FormatDuration(_status.Uptime)}"
                    : "Can't reach Dorvirex right now";
            }

            // Installer progress is checked before the game path; a Percent of 42.6 shows as
            // "43%".
            if (GameInstaller.IsBusy)
            {
                GameValue.Text = GameInstaller.IsExtracting ? $"Installing {GameInstaller.Percent:0}%" : $"Downloading {GameInstaller.Percent:0}%";
                GameSub.Text = "Open Library to see progress";
            }
            else if (PathHelper.IsPathValid(GlobalSettings.Options.FortnitePath))
            {
                GameValue.Text = "Ready";
                GameSub.Text = GlobalSettings.Options.FortnitePath;
            }
            else
            {
                GameValue.Text = "Not set up";
                GameSub.Text = "Download it or pick your folder in Library";
            }
        }

        /// <summary>
        /// This calls the static Refresh, which draws into _current and not always into this
        /// instance.
        /// </summary>
        private void OnInstallerChanged() => Refresh();

        /// <summary>
        /// Download progress is shown only during a launch; at other times it is dropped.
        /// </summary>
        private static void OnDownloadProgressChanged(string Status)
        {
            if (_busy)
                SetNote(Status);
        }

        private async void PlayClicked(object Sender, RoutedEventArgs Event)
        {
            // While the game runs, the button closes it instead of launching.
            if (_running)
            {
                LaunchStatusService.OnGameClosed(true);
                return;
            }

            // Clicks do nothing when the play-button flag is off or a launch is already under way.
            if (!Definitions.BindPlayButton || _busy)
                return;

            if (GameInstaller.IsBusy)
            {
                await DialogService.ShowSimpleDialog("Fortnite is still downloading. You can play as soon as it finishes installing.", "Almost there");
                return;
            }

            if (!PathHelper.IsPathValid(GlobalSettings.Options.FortnitePath))
            {
                if (await DialogService.YesOrNoDialog("Fortnite 8.51 isn't set up yet. Open Library to download it or pick the folder you already have?", "Game files needed"))
                    MainShellPage.GoTo("Library");
                return;
            }

            // The old warning is cleared without a redraw of its own; the Refresh inside SetBusy
            // draws the cleared state.
            _warning = null;
            SetBusy(true, "Starting Fortnite");
            SetNote("");
            try
            {
                // Game processes already running are closed before the new launch starts.
                await Processes.ForceCloseFortnite(false);
                await Fortnite.Launch();
            }
            finally
            {
                // If the game started, SetRunning has already cleared busy; if Launch returned or
                // threw first, this puts the button back to idle, and any exception still
                // propagates afterward.
                if (_busy)
                    SetBusy(false);
            }
        }

        private void OpenLibrary(object Sender, RoutedEventArgs Event) => MainShellPage.GoTo("Library");

        private void OpenDiscord(object Sender, RoutedEventArgs Event)
        {
            // Shell execute opens the target with the system's default handler; any failure is
            // swallowed and nothing happens.
            try { Process.Start(new ProcessStartInfo { FileName = ProjectDefinitions.Discord, UseShellExecute = true }); }
            catch { }
        }
    }
}
