/// <summary>
/// Flips the play-button flag, the RPC hooks and the Play page's running display between the
/// game-open and game-closed states.
/// </summary>
internal class LaunchStatusService
{
    public static void OnGameOpened()
    {
        Definitions.BindPlayButton = false;
        DorvirexRPC.OnGameOpened();

        FortniteLauncher.Pages.PlayPage.SetRunning(true);
    }

    public static void OnGameClosed(bool ForceClose = false)
    {
        // Only a forced close kills the game process before the rest is reset.
        if (ForceClose)
            Processes.ForceCloseFortnite();

        Definitions.BindPlayButton = true;
        DorvirexRPC.OnGameClosed();

        FortniteLauncher.Pages.PlayPage.SetRunning(false);
    }
}
