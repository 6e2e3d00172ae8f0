/*
 * Adds or removes a per-user Run registry value that starts the program with --minimized at
 * sign-in.
 */
using Microsoft.Win32;

namespace PhoneCrmPc;

/// <summary>Start with Windows, minimized to the tray (HKCU Run value "PhoneCrmPc").</summary>
public static class StartupRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PhoneCrmPc";

    public static void Register()
    {
        var exe = Environment.ProcessPath;
        // Without a known process path, nothing is written.
        if (string.IsNullOrEmpty(exe)) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // Quoting keeps a path with spaces as one argument.
        key.SetValue(ValueName, $"\"{exe}\" --minimized");
    }

    public static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is ignored.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
