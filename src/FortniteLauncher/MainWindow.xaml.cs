/*
 * Hosts the launcher's main window. The constructor stores itself in a static field, then styles
 * the custom title bar, sizes and centres the window, applies a Mica backdrop and opens the update
 * page in the shell frame. Static helpers let other code change the title, the friends button and
 * the friends badge through that stored instance, and they do nothing before it exists. Closing is
 * cancelled while the game runs or an install is busy, and a yes/no prompt is shown instead. On
 * confirmation the prompt stops the game or pauses the install, sets a flag and calls Close again,
 * which the closing handler then lets through.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Threading.Tasks;
using FortniteLauncher.Pages;
using WinRT.Interop;
using WinUIEx;

namespace FortniteLauncher;

public sealed partial class MainWindow : WindowEx
{
    public static Frame ShellFrame { get; private set; }

    /// <summary>
    /// Set once in the constructor. While it is null, the static helpers return early and Handle
    /// returns zero.
    /// </summary>
    private static MainWindow _instance;
    /// <summary>
    /// Set just before a confirmed Close() call, so the closing handler lets that call through
    /// instead of prompting again.
    /// </summary>
    private static bool _forceClose;
    /// <summary>
    /// True while a close prompt is waiting for an answer. Each prompt resets it in its finally
    /// block.
    /// </summary>
    private static bool _closePromptOpen;

    public static void ShowTitle(bool Show)
    {
        if (_instance?.TitleContent != null)
            _instance.TitleContent.Visibility = Show ? Visibility.Visible : Visibility.Collapsed;

        // Showing the title also hides the friends button, and this method never shows it again.
        // Callers must call SetFriendsButton(true) themselves.
        if (Show)
            SetFriendsButton(false);
    }

    public static void SetFriendsButton(bool Show)
    {
        if (_instance?.FriendsButton != null)
            _instance.FriendsButton.Visibility = Show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FriendsClicked(object Sender, RoutedEventArgs Event)
        => MainShellPage.ToggleFriends();

    public static void SetFriendsBadge(int Count)
    {
        if (_instance?.FriendsBadge == null) return;
        _instance.FriendsBadge.Visibility = Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above nine are capped on screen, so 12 shows "9+" and 3 shows "3". Zero or a
        // negative count hides the badge, but its text is still updated.
        _instance.FriendsBadgeText.Text   = Count > 9 ? "9+" : Count.ToString();
    }

    public static nint Handle => _instance != null ? WindowNative.GetWindowHandle(_instance) : IntPtr.Zero;

    public static MainWindow Instance => _instance;

    public string LauncherName { get; } = "Dorvirex Launcher";

    public MainWindow()
    {
        InitializeComponent();
        // Stored before navigation runs, so pages loaded by InitializeNavigation can already reach
        // the window through the static helpers.
        _instance = this;
        ConfigureWindow();
        ConfigureBackdrop();
        InitializeNavigation();
        AppWindow.Closing += OnAppWindowClosing;
    }

    private static string ResolveWindowIcon()
    {
        // An icon file beside the executable takes priority. Otherwise the embedded resource is
        // copied once into local app data and reused on later runs.
        var overridePath = Path.Combine(AppContext.BaseDirectory, "Content", "Texture", "Branding", "Dorvirex.ico");
        if (File.Exists(overridePath)) return overridePath;

        try
        {
            string dir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvirex");
            string path = Path.Combine(dir, "Dorvirex.ico");

            if (!File.Exists(path))
            {
                using var src = typeof(MainWindow).Assembly.GetManifestResourceStream("Dorvirex.WindowIcon");
                // An empty result makes ConfigureWindow skip SetIcon. An I/O failure in the catch
                // below also returns empty.
                if (src is null) return "";
                Directory.CreateDirectory(dir);
                using var dst = File.Create(path);
                src.CopyTo(dst);
            }

            return path;
        }
        catch { return ""; }
    }

    private void ConfigureWindow()
    {
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            var Titlebar = AppWindow.TitleBar;
            var Clear    = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            Titlebar.ButtonBackgroundColor        = Clear;
            Titlebar.ButtonInactiveBackgroundColor = Clear;
            Titlebar.ButtonHoverBackgroundColor   = Windows.UI.Color.FromArgb(255, 44,  61,  99);
            Titlebar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 22,  34,  63);
            Titlebar.ButtonForegroundColor         = Windows.UI.Color.FromArgb(255, 159, 176, 208);
            Titlebar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255,  90, 103, 132);
            Titlebar.ButtonHoverForegroundColor    = Windows.UI.Color.FromArgb(255, 243, 246, 255);
            Titlebar.ButtonPressedForegroundColor  = Windows.UI.Color.FromArgb(255, 243, 246, 255);
        }

        // Opens at 1200 by 740 and cannot be resized below 1040 by 660.
        this.SetWindowSize(1200, 740);
        MinWidth  = 1040;
        MinHeight = 660;
        this.CenterOnScreen();

        var icon = ResolveWindowIcon();
        if (!string.IsNullOrWhiteSpace(icon))
            this.SetIcon(icon);

        Title = LauncherName;
    }

    private void OnAppWindowClosing(AppWindow Sender, AppWindowClosingEventArgs Args)
    {
        // A confirmed close passes straight through, and so does any close requested while a
        // prompt is showing.
        if (_forceClose || _closePromptOpen)
            return;

        // The game check comes first, so if the game is running and an install is busy, only the
        // game prompt appears.
        if (Fortnite.GameRunning)
        {
            Args.Cancel = true;
            // The task is not awaited. The close stays cancelled, and the prompt decides later
            // whether to call Close again.
            _ = PromptCloseWhileGameRunning();
            return;
        }

        if (GameInstaller.IsBusy)
        {
            Args.Cancel = true;
            _ = PromptCloseWhileDownloading();
        }
    }

    private async Task PromptCloseWhileGameRunning()
    {
        _closePromptOpen = true;
        try
        {
            bool Confirmed = await DialogService.YesOrNoDialog(
                "Fortnite is still running. Closing Dorvirex will close your game too. Quit anyway?",
                "Dorvirex is protecting your game");

            if (!Confirmed)
                return;

            _forceClose = true;
            Fortnite.ShutdownWithGame();
            Close();
        }
        finally
        {
            // Runs on every exit path, including a declined prompt, so later close attempts prompt
            // again.
            _closePromptOpen = false;
        }
    }

    private async Task PromptCloseWhileDownloading()
    {
        _closePromptOpen = true;
        try
        {
            bool Confirmed = await DialogService.YesOrNoDialog(
                "Fortnite is still downloading. It will pause and pick up where it left off next time you open Dorvirex. Quit anyway?",
                "Download in progress");

            if (!Confirmed)
                return;

            // The install is paused before the window closes, so it can resume on the next launch
            // as the prompt promises.
            GameInstaller.Pause();
            _forceClose = true;
            Close();
        }
        finally
        {
            _closePromptOpen = false;
        }
    }

    private void ConfigureBackdrop()
    {
        SystemBackdrop = new MicaBackdrop { Kind = MicaKind.Base };
    }

    private void InitializeNavigation()
    {
        // Exposed as a static property so other pages can navigate the shell frame.
        ShellFrame = MainWindowFrame;
        MainWindowFrame.Navigate(typeof(UpdatePage));
    }
}
