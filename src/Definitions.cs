internal class Definitions
{
    public const string CurrentVersion = "1.1.55";

    public const string BaseURL = "https://api.launcher.example";
    public const string BackendKey = "YOUR_BACKEND_KEY";

    public const string CDN_URL = "https://api.launcher.example/cdn";
    public const string AC_CDN_URL = "https://api.launcher.example/cdn";
    public const string PakCdnBase = "https://builds.launcher.example/paks";

    public const string LinkURL = "https://api.launcher.example/go";

    public static bool BindPlayButton = true;
}
