internal class ProjectDefinitions
{
    // App Info

    public const string Name = "Dorvirex";
    public const string Chapter = "1";
    public const string Season = "8";
    public const string Build = "8.51";
    public const string ContentLevel = "6152919";
    public const string Discord = "https://api.launcher.example/go/discord";
    public const string Tiktok = "https://www.youtube.com/watch?v=W_9F18M35Jw";
    public const string GitHub_Selredex = "https://github.com/sample-dev-one";
    public const string DordeBex = "https://github.com/sample-dev-two";

    // Links

    public const string DownloadBuildURL = "https://api.launcher.example/go/download";
    public const string DownloadLauncherURL = "https://api.launcher.example/go/download";
    public const string DonationsURL = "https://api.launcher.example/go/donate";
    public const string SupportServerURL = "https://api.launcher.example/go/support";
    public const string CreateAccountURL = "https://api.launcher.example/go/download";
}
