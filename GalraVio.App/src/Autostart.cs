/*
 * Launch at sign-in: a value in the current user's Run key that starts this executable hidden in
 * the tray.
 */
using Microsoft.Win32;

namespace GalraVio.App;

internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on && Environment.ProcessPath is { } exe) key.SetValue(ServiceName, $"\"{exe}\" --tray");
        else key.DeleteValue(ServiceName, throwOnMissingValue: false);
    }
}
