using System.IO;

public static class GamePaths
{
    public enum Executables
    {
        FortniteClient,
        FortniteLauncher,
        FortniteEAC,
        FortniteBE
    }

    /// <summary>
    /// The file name of a game executable; with bAddGameDirectory, its full path inside the
    /// saved game folder (every one lives in FortniteGame\Binaries\Win64).
    /// </summary>
    public static string GetExecutableName(Executables Exe, bool bAddGameDirectory = true)
    {
        string Name = Exe switch
        {
            Executables.FortniteLauncher => "FortniteLauncher.exe",
            Executables.FortniteEAC => "FortniteClient-Win64-Shipping_EAC.exe",
            Executables.FortniteBE => "FortniteClient-Win64-Shipping_BE.exe",
            _ => "FortniteClient-Win64-Shipping.exe"
        };

        if (!bAddGameDirectory)
            return Name;

        return Path.Combine(GlobalSettings.Options.FortnitePath, "FortniteGame", "Binaries", "Win64", Name);
    }
}
