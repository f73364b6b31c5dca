using System.IO;

internal class PathHelper
{
    public static bool IsPathValid(string Path)
    {
        // A null, empty or missing path is rejected before the two subfolders are checked.
        if (string.IsNullOrEmpty(Path) || !Directory.Exists(Path))
            return false;

        string EnginePath = System.IO.Path.Combine(Path, "Engine");
        string FortniteGamePath = System.IO.Path.Combine(Path, "FortniteGame");

        return Directory.Exists(EnginePath) && Directory.Exists(FortniteGamePath);
    }

    // walks up from a picked folder, so picking the install dir, FortniteGame or Binaries all resolve to it
    public static string FindValidInstallationPath(string SelectedPath)
    {
        if (string.IsNullOrEmpty(SelectedPath) || !Directory.Exists(SelectedPath))
            return null;

        var current = new DirectoryInfo(SelectedPath);

        // This stops at the drive root, where Parent is null. The nearest valid ancestor wins.
        while (current != null)
        {
            if (IsPathValid(current.FullName))
                return current.FullName;

            current = current.Parent;
        }

        return null;
    }
}
