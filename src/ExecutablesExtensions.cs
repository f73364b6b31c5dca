using System;

public static class ExecutablesExtensions
{
    public static string Process(this GamePaths.Executables Exe, bool bAddGameDirectory = true)
    {
        return GamePaths.GetExecutableName(Exe, bAddGameDirectory);
    }

    public static string ProcessName(this GamePaths.Executables Exe)
    {
        return GamePaths.GetExecutableName(Exe, false).Replace(".exe", "");
    }
}
