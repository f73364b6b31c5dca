/*
 * Holds one Frame, handed in at startup, and moves it to a requested page type with a slide from
 * the right, keeping no back history.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

internal class NavigationService
{
    public static Frame MainFrame { get; private set; }

    public static void InitializeNavigationService(Frame Frame)
    {
        MainFrame = Frame;
    }

    public static void Navigate(Type TargetPageType)
    {
        // Calls made before initialization, or for the page already shown, do nothing.
        if (MainFrame == null || MainFrame.CurrentSourcePageType == TargetPageType)
            return;

        MainFrame.Navigate(TargetPageType, null, new SlideNavigationTransitionInfo { Effect = SlideNavigationTransitionEffect.FromRight });

        MainFrame.BackStack.Clear();
    }
}
