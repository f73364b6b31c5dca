// Stand-in for the WinUIEx package (not served here): the window base class and the extensions
// MainWindow calls, doing their work on the window's AppWindow.
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace WinUIEx
{
    public class WindowEx : Window
    {
        private int _minWidth;
        private int _minHeight;

        public int MinWidth
        {
            get => _minWidth;
            set { _minWidth = value; ApplyMinimumSize(); }
        }

        public int MinHeight
        {
            get => _minHeight;
            set { _minHeight = value; ApplyMinimumSize(); }
        }

        private void ApplyMinimumSize()
        {
            if (AppWindow.Presenter is OverlappedPresenter Presenter)
            {
                Presenter.PreferredMinimumWidth = _minWidth;
                Presenter.PreferredMinimumHeight = _minHeight;
            }
        }
    }

    public static class WindowExtensions
    {
        public static void SetWindowSize(this Window Window, int Width, int Height)
            => Window.AppWindow.Resize(new SizeInt32(Width, Height));

        /// <summary>Moves the window to the middle of the work area of the display it is on.</summary>
        public static void CenterOnScreen(this Window Window)
        {
            AppWindow App = Window.AppWindow;
            RectInt32 Area = DisplayArea.GetFromWindowId(App.Id, DisplayAreaFallback.Nearest).WorkArea;
            App.Move(new PointInt32(Area.X + (Area.Width - App.Size.Width) / 2, Area.Y + (Area.Height - App.Size.Height) / 2));
        }

        public static void SetIcon(this Window Window, string IconPath)
            => Window.AppWindow.SetIcon(IconPath);
    }
}
