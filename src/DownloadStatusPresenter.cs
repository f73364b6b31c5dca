using System;

internal class DownloadStatusPresenter
{
    private static readonly Random Randomizer = new Random();

    public static void ShowMessage()
    {
        var msg = Text.DownloadMessages[Randomizer.Next(Text.DownloadMessages.Length)];
        FortniteLauncher.Pages.PlayPage.SetBusy(true, msg);
    }
}
