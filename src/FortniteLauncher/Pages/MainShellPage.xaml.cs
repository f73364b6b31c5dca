/*
 * Hosts the launcher's tab bar and navigation frame, and keeps a static reference to the live
 * instance so other pages can switch tabs, toggle the friends panel or change the shown player
 * name. Loading the page subscribes to installer changes, restores installer state, selects the
 * Play tab and starts a 30-second poll of server status, player summary and friends badge.
 * Unloading reverses these steps. Checking a tab navigates the frame and updates the friends
 * button and presence text. Polling copies a changed server-side name or skin into the settings
 * and saves them only when something differed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
namespace FortniteLauncher.Pages
{
    public sealed partial class MainShellPage : Page
    {
        /// <summary>
        /// Set by the constructor so the static helpers reach the latest instance; they do nothing
        /// while it is null.
        /// </summary>
        static MainShellPage _current;
        /// <summary>
        /// Started in PageLoaded and stopped in PageUnloaded, so polling only runs while the page
        /// is loaded.
        /// </summary>
        readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };

        public MainShellPage()
        {
            InitializeComponent();
            _current = this;
            // The frame must be registered here before NavChecked can navigate it.
            NavigationService.InitializeNavigationService(RootFrame);
            _statusTimer.Tick += async (_, _) => await RefreshStatus();
        }

        public static void GoTo(string Tab)
        {
            if (_current == null) return;
            // Any unrecognised tab name falls back to Play.
            RadioButton Target = Tab switch
            {
                "Shop" => _current.NavShop,
                "Leaderboard" => _current.NavLeaderboard,
                "Library" => _current.NavLibrary,
                "Settings" => _current.NavSettings,
                _ => _current.NavPlay
            };
            Target.IsChecked = true;
        }

        public static void ToggleFriends()
        {
            if (_current != null) _current.FriendsPanel.Toggle();
        }

        public static void UpdatePlayerName(string Name)
        {
            // A null or blank name shows "Player". The greeting is refreshed even when no shell
            // instance exists.
            if (_current != null) _current.PlayerName.Text = string.IsNullOrWhiteSpace(Name) ? "Player" : Name;
            PlayPage.UpdateGreeting();
        }

        async void PageLoaded(object Sender, RoutedEventArgs Event)
        {
            MainWindow.ShowTitle(false);
            DorvirexRPC.SetLauncherPage("Play menu");
            // Paired with the unsubscribe in PageUnloaded.
            GameInstaller.Changed += OnInstallerChanged;

            string Username = GlobalSettings.Options.Username ?? "";
            PlayerName.Text = string.IsNullOrWhiteSpace(Username) ? "Player" : Username;
            AvatarImage.Apply(GlobalSettings.Options.SkinUrl, Source => AvatarBrush.ImageSource = Source);
            GameInstaller.Restore();

            // Only sets Play when no tab or another tab is checked.
            if (NavPlay.IsChecked != true) NavPlay.IsChecked = true;
            MainWindow.SetFriendsButton(true);
            // Called directly so the library badge shows the restored installer state without
            // waiting for the next change.
            OnInstallerChanged();

            _statusTimer.Start();
            // Runs the first poll at once instead of 30 seconds later.
            await RefreshStatus();
        }

        void PageUnloaded(object Sender, RoutedEventArgs Event)
        {
            _statusTimer.Stop();
            GameInstaller.Changed -= OnInstallerChanged;
            FriendsPanel.ClosePanel();
            MainWindow.SetFriendsButton(false);
            MainWindow.ShowTitle(true);
        }

        void NavChecked(object Sender, RoutedEventArgs Event)
        {
            // A missing or non-string Tag becomes "", which opens PlayPage. IsPlayTab stays false,
            // so the friends button is hidden.
            string Tag = ((RadioButton)Sender).Tag as string ?? "";
            Type PageType = Tag switch
            {
                "Shop" => typeof(ItemShopPage),
                "Leaderboard" => typeof(LeaderboardPage),
                "Library" => typeof(DownloadsPage),
                "Settings" => typeof(SettingsPage),
                _ => typeof(PlayPage)
            };

            bool IsPlayTab = Tag == "Play";
            MainWindow.SetFriendsButton(IsPlayTab);
            if (!IsPlayTab) FriendsPanel.ClosePanel();

            NavigationService.Navigate(PageType);
            DorvirexRPC.SetLauncherPage(Tag switch
            {
                "Shop" => "Item Shop",
                "Leaderboard" => "Leaderboard",
                "Library" => "Library",
                "Settings" => "Settings",
                _ => "Play menu"
            });
            ElementSoundPlayer.Play(ElementSoundKind.Invoke);
        }

        async Task RefreshStatus()
        {
            DorvirexApi.ServerStatus ServerStatus = await DorvirexApi.GetStatus();
            // Credentials are read from the settings on every poll.
            DorvirexApi.PlayerSummary Summary = await DorvirexApi.GetPlayerSummary(GlobalSettings.Options.Email, GlobalSettings.Options.Password);

            StatusDot.Fill = (Brush)Application.Current.Resources[ServerStatus.Online ? "GreenBrush" : "RedBrush"];
            // For example, 2 lobbies and 1 match give "Online · 2 lobby · 1 match".
            StatusLine.Text = ServerStatus.Online ? $"Online · {ServerStatus.Lobbies} lobby · {ServerStatus.InMatch} match" : "Servers offline";

            if (Summary != null)
            {
                bool SettingsChanged = false;

                // Blank server values never overwrite local ones. The comparison is ordinal, so a
                // change in case alone still counts as a change.
                if (!string.IsNullOrWhiteSpace(Summary.SkinUrl)
                    && !string.Equals(GlobalSettings.Options.SkinUrl, Summary.SkinUrl, StringComparison.Ordinal))
                {
                    GlobalSettings.Options.SkinUrl = Summary.SkinUrl;
                    AvatarImage.Apply(Summary.SkinUrl, Source => AvatarBrush.ImageSource = Source);
                    SettingsPage.UpdateAvatar(Summary.SkinUrl);
                    SettingsChanged = true;
                }

                if (!string.IsNullOrWhiteSpace(Summary.DisplayName)
                    && !string.Equals(GlobalSettings.Options.Username, Summary.DisplayName, StringComparison.Ordinal))
                {
                    GlobalSettings.Options.Username = Summary.DisplayName;
                    PlayerName.Text = Summary.DisplayName;
                    PlayPage.UpdateGreeting();
                    SettingsChanged = true;
                }

                // Saves once even when both the skin and the name changed.
                if (SettingsChanged) UserSettings.SaveSettings();
                DorvirexRPC.SetGameActivity(Summary.Activity);
                // Maps "lobby" and "in_match" to suffixes. Any other activity shows plain
                // "Settings".
                PlayerActivityText.Text = Summary.Activity switch
                {
                    "lobby" => "Settings · In lobby",
                    "in_match" => "Settings · In match",
                    _ => "Settings",
                };
            }
            else PlayerActivityText.Text = "Settings";

            PlayPage.UpdateServerStatus(ServerStatus);
            // The badge refresh is the last step of every poll.
            await RefreshFriendsBadge();
        }

        async Task RefreshFriendsBadge()
        {
            // Any exception is swallowed, so the badge keeps its last value.
            try
            {
                // The badge is left alone while the panel is open.
                if (FriendsPanel.IsOpen) return;
                JObject Response = await DorvirexApi.GetFriends(GlobalSettings.Options.Email, GlobalSettings.Options.Password);
                if (Response == null || (string)Response["status"] != "Success") return;

                // For example, unread {"a":2,"b":1} plus 3 incoming requests gives 6. Null unread
                // values count as 0.
                int Count = 0;
                if (Response["unread"] is JObject Unread)
                    foreach (KeyValuePair<string, JToken> Pair in Unread) Count += (int?)Pair.Value ?? 0;
                Count += ((Response["incoming"] as JArray)?.Count) ?? 0;
                MainWindow.SetFriendsBadge(Count);
            }
            catch { }
        }

        void OnInstallerChanged()
        {
            // The update is queued on the page's dispatcher, so the badge is set on the UI thread
            // whatever thread raised Changed.
            DispatcherQueue.TryEnqueue(() =>
            {
                // While busy, the percent is shown with no decimals, so 42.6 becomes "43%". When
                // paused it shows "Paused"; otherwise the badge is cleared.
                LibraryBadge.Text = GameInstaller.IsBusy ? $"{GameInstaller.Percent:0}%" : GameInstaller.State == GameInstaller.Phase.Paused ? "Paused" : "";
            });
        }
    }
}
