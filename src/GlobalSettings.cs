using System;
using Microsoft.UI.Xaml;

internal class GlobalSettings
{
    public static string Version = "1.1.55";

    public static Window Windows;
    public static AppConfig Options;
}
