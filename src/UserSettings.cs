using FortniteLauncher;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;

internal class UserSettings
{
    private static readonly string RootDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvirex");

    private static readonly string SaveFile =
        Path.Combine(RootDirectory, "Config.json");

    private const string DeviceKeyPath = @"Software\Dorvirex";
    private const string DeviceKeyPathAlt = @"Software\Dorvirex\Runtime";

    // Set when a config file exists but couldn't be read, so the defaults used instead aren't
    // saved over it.
    private static bool LoadFailed;

    public static string EnsureDeviceId()
    {
        string currentId = GlobalSettings.Options?.DeviceId;
        string registryId = ReadRegistryDeviceId();

        if (string.IsNullOrWhiteSpace(currentId))
        {
            currentId = string.IsNullOrWhiteSpace(registryId)
                ? Guid.NewGuid().ToString("N")
                : registryId;

            if (GlobalSettings.Options != null)
            {
                GlobalSettings.Options.DeviceId = currentId;
                if (!LoadFailed)
                    SaveSettings();
            }
        }

        WriteRegistryDeviceId(currentId);
        return currentId;
    }

    private static string ReadRegistryDeviceId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(DeviceKeyPath);
            var value = key?.GetValue("InstallId") as string;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            using var altKey = Registry.CurrentUser.OpenSubKey(DeviceKeyPathAlt);
            return altKey?.GetValue("suid") as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void WriteRegistryDeviceId(string Id)
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(DeviceKeyPath);
            key?.SetValue("InstallId", Id, RegistryValueKind.String);

            using var altKey = Registry.CurrentUser.CreateSubKey(DeviceKeyPathAlt);
            altKey?.SetValue("suid", Id, RegistryValueKind.String);
        }
        catch
        {
        }
    }

    public static void SaveSettings()
    {
        var toJson = JsonConvert.SerializeObject(GlobalSettings.Options, Formatting.Indented);

        Directory.CreateDirectory(RootDirectory);

        var tempFile = SaveFile + ".tmp";
        File.WriteAllText(tempFile, toJson);
        File.Move(tempFile, SaveFile, overwrite: true);
    }

    public static void LoadSettings()
    {
        AppConfig config = null;

        if (File.Exists(SaveFile))
        {
            try
            {
                var raw = File.ReadAllText(SaveFile);
                if (IsValidJson(raw))
                    config = JsonConvert.DeserializeObject<AppConfig>(raw);
            }
            catch
            {
            }
        }

        GlobalSettings.Options = config ?? GetDefaultConfig();
        LoadFailed = config == null && File.Exists(SaveFile);
        EnsureDeviceId();
    }

    private static bool IsValidJson(string Json)
    {
        if (string.IsNullOrWhiteSpace(Json)) return false;

        Json = Json.Trim();
        return Json.StartsWith("{") && Json.EndsWith("}")
            || Json.StartsWith("[") && Json.EndsWith("]");
    }

    private static AppConfig GetDefaultConfig()
    {
        return new AppConfig
        {
            Username = string.Empty,
            Email = string.Empty,
            Password = string.Empty,
            FortnitePath = string.Empty,
            IsSoundEnabled = false,
            IsBubbleBuildsEnabled = false,
            EditOnReleaseEnabled = false,
            RedirectProtected = false,
            SkinUrl = string.Empty,
            DeviceId = string.Empty
        };
    }
}
