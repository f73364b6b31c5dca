using System;

internal class Text
{
    private static readonly Random Randomizer = new Random();

    // Shown as the play note while the required files are checked.
    public static readonly string[] DownloadMessages =
    {
        "Checking game files",
        "Syncing Dorvirex files",
        "Getting the bus ready",
        "Warming up the servers",
    };

    private static readonly string[] Greetings =
    {
        "Welcome back, {0}",
        "Ready to drop, {0}?",
        "Good to see you, {0}",
        "Victory awaits, {0}",
    };

    /// <summary>
    /// A random greeting naming the player; a blank name reads "Player".
    /// </summary>
    public static string DisplayRandomGreeting()
    {
        string Name = GlobalSettings.Options?.Username;
        if (string.IsNullOrWhiteSpace(Name))
            Name = "Player";

        return string.Format(Greetings[Randomizer.Next(Greetings.Length)], Name);
    }
}
