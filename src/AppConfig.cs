/// <summary>
/// The launcher's saved settings; UserSettings writes them to Config.json and reads them back.
/// </summary>
public class AppConfig
{
    public string Username { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string FortnitePath { get; set; }
    public bool IsSoundEnabled { get; set; }
    public bool IsBubbleBuildsEnabled { get; set; }
    public bool EditOnReleaseEnabled { get; set; }
    public bool RedirectProtected { get; set; }
    public string SkinUrl { get; set; }
    public string DeviceId { get; set; }

    // A download that hasn't finished yet, so it can be resumed after a restart.
    public string PendingInstallDir { get; set; }
    public long PendingInstallSize { get; set; }
}
