using Microsoft.UI.Xaml;

namespace FortniteLauncher
{
    public partial class App : Application
    {
        private Window _window;

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs Args)
        {
            // Loading also makes the device id the first time.
            UserSettings.LoadSettings();
            ElementSoundPlayer.State = GlobalSettings.Options.IsSoundEnabled ? ElementSoundPlayerState.On : ElementSoundPlayerState.Off;
            QosEcho.Start();

            _window = new MainWindow();
            // PlayPage and DialogService reach the window through this.
            GlobalSettings.Windows = _window;
            _window.Activate();
        }
    }
}
