using System;
using Microsoft.UI.Xaml;

internal class GlobalSettings
{
    public static string Version = Definitions.CurrentVersion;

    public static Window Windows;
    public static AppConfig Options;
}
