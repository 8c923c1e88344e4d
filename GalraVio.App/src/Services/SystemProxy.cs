/*
 * Points the current user's Windows proxy settings at the in-process tunnel and puts them back.
 * Set saves the user's own settings to a backup file first, unless one is already there from a
 * run that never restored, so the original survives a crash. Restore writes the backup back and
 * deletes it; without a backup there is nothing to restore. Both tell WinINet that the settings
 * changed, so running programs pick them up.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using GalraVio.Core;
using GalraVio.Core.Logging;
using Microsoft.Win32;

namespace GalraVio.App.Services;

public static class SystemProxy
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private static readonly string[] Names = ["ProxyEnable", "ProxyServer", "ProxyOverride", "AutoConfigURL"];
    private static readonly object Gate = new();

    private static string BackupPath => Path.Combine(OwConstants.UserDataDir, "proxy-backup.json");

    public static void Set(int port, FileLog log)
    {
        lock (Gate)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (!File.Exists(BackupPath))
            {
                var backup = Names.ToDictionary(n => n, n => key.GetValue(n)?.ToString());
                Directory.CreateDirectory(OwConstants.UserDataDir);
                File.WriteAllText(BackupPath, JsonSerializer.Serialize(backup));
            }
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", $"127.0.0.1:{port}");
            key.SetValue("ProxyOverride", "localhost;127.*;10.*;172.16.*;192.168.*;<local>");
            key.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
            Notify();
            log.Warn("proxy", $"system proxy set to 127.0.0.1:{port}");
        }
    }

    /// <param name="log">null where no log is open (exit and crash handlers).</param>
    public static void Restore(FileLog? log)
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(BackupPath)) return;
                var backup = JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(BackupPath)) ?? [];
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                    foreach (var name in Names)
                    {
                        var value = backup.GetValueOrDefault(name);
                        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
                        else if (name == "ProxyEnable") key.SetValue(name, int.Parse(value), RegistryValueKind.DWord);
                        else key.SetValue(name, value);
                    }
                File.Delete(BackupPath);
                Notify();
                log?.Warn("proxy", "system proxy restored");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException)
            {
                log?.Error("proxy", "restore", ex);
            }
        }
    }

    private static void Notify()
    {
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0); // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0); // INTERNET_OPTION_REFRESH
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);
}
