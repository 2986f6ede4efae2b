/*
 * Turns start-at-login on or off by writing or deleting a per-user Run registry value that
 * launches the program with --minimized. The PHONEBACKUP_RUN_KEY environment variable, when
 * non-empty, replaces the standard Run key path.
 */
using Microsoft.Win32;
namespace PhoneBackup.Windows;

public static class AutoStart
{
    const string ValueName = "PhoneBackup";
    static string KeyPath => Environment.GetEnvironmentVariable("PHONEBACKUP_RUN_KEY") is { Length: > 0 } custom
        ? custom
        : @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        // Counts as enabled only when the value exists and is a string.
        get { using var key = Registry.CurrentUser.OpenSubKey(KeyPath); return key?.GetValue(ValueName) is string; }
    }

    public static void Set(bool enabled, string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        // The path is quoted so a path containing spaces stays one argument.
        if (enabled) key.SetValue(ValueName, "\"" + exePath + "\" --minimized");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
