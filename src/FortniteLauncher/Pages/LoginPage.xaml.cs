using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;

namespace FortniteLauncher.Pages
{
    public sealed partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
            CreateAccountLink.NavigateUri = new Uri(ProjectDefinitions.CreateAccountURL);
            DiscordLink.NavigateUri = new Uri(ProjectDefinitions.Discord);
        }

        /// <summary>
        /// Posts the credentials to the server. On Success or Donator the account is stored and
        /// saved. Null when a field is blank, which sends nothing; a failed request reads Error.
        /// </summary>
        public static async Task<ApiResponse> VerifyLogin(string Email, string Password)
        {
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
                return null;

            JObject Data = await DorvirexApi.PostLauncher("/api/v1/launcher/login", Email.Trim(), Password,
                new KeyValuePair<string, string>("deviceId", GlobalSettings.Options.DeviceId ?? ""));
            ApiResponse Response = Data?.ToObject<ApiResponse>() ?? new ApiResponse { Status = "Error" };

            if (StatusOf(Response) is VerifyLoginStatus.Success or VerifyLoginStatus.Donator)
            {
                GlobalSettings.Options.Email = Email.Trim();
                GlobalSettings.Options.Password = Password;
                GlobalSettings.Options.Username = Response.Username ?? GlobalSettings.Options.Username;
                GlobalSettings.Options.SkinUrl = Response.Skin ?? "";
                UserSettings.SaveSettings();
            }

            return Response;
        }

        // Only an exact name counts; anything else, numbers included, is Error (Success is zero).
        public static VerifyLoginStatus StatusOf(ApiResponse Response)
        {
            return Enum.IsDefined(typeof(VerifyLoginStatus), Response?.Status ?? "")
                ? Enum.Parse<VerifyLoginStatus>(Response.Status)
                : VerifyLoginStatus.Error;
        }

        private async void PageLoaded(object Sender, RoutedEventArgs Event)
        {
            DorvirexRPC.SetLauncherPage("Sign-in");
            EmailBox.Text = GlobalSettings.Options.Email ?? "";

            // Saved credentials sign in again without asking.
            if (!string.IsNullOrWhiteSpace(GlobalSettings.Options.Email) && !string.IsNullOrWhiteSpace(GlobalSettings.Options.Password))
                await SignIn(GlobalSettings.Options.Email, GlobalSettings.Options.Password);
        }

        private async void SignInClicked(object Sender, RoutedEventArgs Event)
            => await SignIn(EmailBox.Text, PasswordInput.Password);

        private async Task SignIn(string Email, string Password)
        {
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ShowMessage("Enter your email and password.");
                return;
            }

            SignInButton.IsEnabled = false;
            Busy.IsActive = true;
            Busy.Visibility = Visibility.Visible;
            MessageText.Visibility = Visibility.Collapsed;
            try
            {
                ApiResponse Response = await VerifyLogin(Email, Password);
                switch (StatusOf(Response))
                {
                    case VerifyLoginStatus.Success:
                    case VerifyLoginStatus.Donator:
                        MainWindow.ShellFrame.Navigate(typeof(MainShellPage));
                        return;
                    case VerifyLoginStatus.Banned:
                        ShowMessage("This account is banned from Dorvirex.");
                        return;
                    case VerifyLoginStatus.Deny:
                        ShowMessage("This account hasn't been let in yet.");
                        if (!string.IsNullOrWhiteSpace(Response.InviteUrl)
                            && await DialogService.YesOrNoDialog("Dorvirex is invite-only right now. Open the invite to request access?", "Not let in yet"))
                            OpenLink(Response.InviteUrl);
                        return;
                    case VerifyLoginStatus.Invalid:
                        ShowMessage("That email and password don't match an account.");
                        return;
                    case VerifyLoginStatus.Outdated:
                        ShowMessage("This launcher is out of date. Restart it to update.");
                        return;
                    default:
                        ShowMessage("Couldn't reach Dorvirex right now. Try again shortly.");
                        return;
                }
            }
            finally
            {
                SignInButton.IsEnabled = true;
                Busy.IsActive = false;
                Busy.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowMessage(string Message)
        {
            MessageText.Text = Message;
            MessageText.Visibility = Visibility.Visible;
        }

        private static void OpenLink(string Url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = Url, UseShellExecute = true }); }
            catch { }
        }
    }
}
