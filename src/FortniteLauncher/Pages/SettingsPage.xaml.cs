/*
 * Shows and edits the account name, avatar and preference toggles. PageLoaded fills the controls
 * from saved options, then asks the server for the player summary and enables name saving only
 * after that answer arrives. SaveDisplayName asks for confirmation, sends the new name and, on
 * success, saves it and passes it to the shell; otherwise it maps the server status to a message.
 * A static reference to the loaded page lets UpdateAvatar be called from outside. Signing out
 * clears the stored credentials and goes to the login page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using Windows.ApplicationModel.DataTransfer;

namespace FortniteLauncher.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Cleared on unload only if it still points to this page, so a newer page's reference is
        /// kept.
        /// </summary>
        private static SettingsPage _current;
        private bool _loading;

        public SettingsPage()
        {
            InitializeComponent();
        }

        private async void PageLoaded(object Sender, RoutedEventArgs Event)
        {
            _current = this;
            // Setting IsOn raises the toggle handlers; while _loading is true they return early,
            // so loading the saved values does not save them again.
            _loading = true;
            SoundToggle.IsOn = GlobalSettings.Options.IsSoundEnabled;
            EorToggle.IsOn = GlobalSettings.Options.EditOnReleaseEnabled;
            _loading = false;

            string CurrentName = GlobalSettings.Options.Username ?? "";
            // An empty name shows "PLAYER" with the initial "?"; "abc" shows "ABC" with "A".
            NameText.Text = string.IsNullOrWhiteSpace(CurrentName) ? "PLAYER" : CurrentName.ToUpperInvariant();
            DisplayNameBox.Text = CurrentName;
            AvatarInitial.Text = string.IsNullOrWhiteSpace(CurrentName) ? "?" : CurrentName.Substring(0, 1).ToUpperInvariant();
            UpdateAvatar(GlobalSettings.Options.SkinUrl);
            AboutText.Text = $"Dorvirex Launcher {GlobalSettings.Version}  ·  Made by Rowan and Ivy";
            NameCooldownText.Text = "Checking name availability…";
            // Saving stays disabled until the server check completes.
            SaveNameButton.IsEnabled = false;

            DorvirexApi.PlayerSummary Summary = await DorvirexApi.GetPlayerSummary(GlobalSettings.Options.Email, GlobalSettings.Options.Password);
            // If the summary fails, the button stays disabled and the page keeps the locally
            // stored name.
            if (Summary == null)
            {
                NameCooldownText.Text = "Couldn't check the name-change service. Try again shortly.";
                return;
            }

            // A non-blank server name replaces what is shown, but the saved Username is not
            // changed here.
            if (!string.IsNullOrWhiteSpace(Summary.DisplayName))
            {
                DisplayNameBox.Text = Summary.DisplayName;
                NameText.Text = Summary.DisplayName.ToUpperInvariant();
            }
            ApplyNameAvailability();
        }

        private void PageUnloaded(object Sender, RoutedEventArgs Event)
        {
            if (_current == this)
                _current = null;
        }

        public static void UpdateAvatar(string SkinUrl)
        {
            // No-op when no settings page is loaded. The page is held here, as unloading it
            // clears _current before the image may arrive.
            SettingsPage Target = _current;
            if (Target != null)
                AvatarImage.Apply(SkinUrl, Source => Target.AvatarBrush.ImageSource = Source);
        }

        private void ApplyNameAvailability()
        {
            SaveNameButton.IsEnabled = true;
            NameCooldownText.Text = "You can change your name whenever you want.";
        }

        private async void SaveDisplayName(object Sender, RoutedEventArgs Event)
        {
            string RequestedName = (DisplayNameBox.Text ?? "").Trim();
            // Only blank input is rejected locally; length and character rules come back from the
            // server as statuses handled below.
            if (string.IsNullOrWhiteSpace(RequestedName))
            {
                NameCooldownText.Text = "Enter a name between 3 and 16 characters.";
                return;
            }

            if (!await DialogService.YesOrNoDialog(
                $"Change your in-game name to ‘{RequestedName}’? Names can't contain slurs, profanity, extremist references, or real-person references.",
                "Change in-game name"))
                return;

            // Disabled during the request so the name cannot be sent twice.
            SaveNameButton.IsEnabled = false;
            NameCooldownText.Text = "Saving your in-game name…";
            DorvirexApi.NameChangeResult Result = await DorvirexApi.ChangeDisplayName(GlobalSettings.Options.Email, GlobalSettings.Options.Password, RequestedName);

            // "unchanged" counts as success too, and the name returned by the server is used
            // instead of the typed text.
            if (Result.Status is "changed" or "unchanged")
            {
                string DisplayName = Result.DisplayName;
                GlobalSettings.Options.Username = DisplayName;
                UserSettings.SaveSettings();
                NameText.Text = DisplayName.ToUpperInvariant();
                DisplayNameBox.Text = DisplayName;
                MainShellPage.UpdatePlayerName(DisplayName);
                ApplyNameAvailability();
                NameCooldownText.Text = "Name updated. You can change it again whenever you want.";
                return;
            }

            // On any failure the button is re-enabled; unknown statuses get the generic message.
            SaveNameButton.IsEnabled = true;
            NameCooldownText.Text = Result.Status switch
            {
                "invalid_name" => "Use 3–16 letters or numbers, spaces, periods, underscores, or hyphens.",
                "blocked_name" => "That name isn't allowed. Choose another one.",
                "taken" => "That name is already in use. Choose another one.",
                "Invalid" => "Your saved account couldn't be verified. Sign in again and retry.",
                _ => "Couldn't save the name right now. Please try again."
            };
        }

        private void ToggleSoundSwitch(object Sender, RoutedEventArgs Event)
        {
            // Skips the save while PageLoaded is setting the toggle.
            if (_loading)
                return;

            GlobalSettings.Options.IsSoundEnabled = SoundToggle.IsOn;
            // The sound setting takes effect at once as well as being saved.
            Microsoft.UI.Xaml.ElementSoundPlayer.State
                = SoundToggle.IsOn ? Microsoft.UI.Xaml.ElementSoundPlayerState.On : Microsoft.UI.Xaml.ElementSoundPlayerState.Off;
            UserSettings.SaveSettings();
        }

        private void ToggleEorSwitch(object Sender, RoutedEventArgs Event)
        {
            // Same loading guard as the sound toggle.
            if (_loading)
                return;

            GlobalSettings.Options.EditOnReleaseEnabled = EorToggle.IsOn;
            UserSettings.SaveSettings();
        }

        private async void SignOutAccount(object Sender, RoutedEventArgs Event)
        {
            if (!await DialogService.YesOrNoDialog("You'll be signed out on this PC and need to sign in with Discord again next time.", "Sign out?"))
                return;

            // Credentials and the skin link are cleared, but the saved Username is kept.
            GlobalSettings.Options.Email = string.Empty;
            GlobalSettings.Options.Password = string.Empty;
            GlobalSettings.Options.SkinUrl = string.Empty;
            UserSettings.SaveSettings();
            DorvirexRPC.SetLauncherPage("Sign-in");
            MainWindow.ShellFrame.Navigate(typeof(LoginPage));
        }
    }
}
