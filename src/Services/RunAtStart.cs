using System.IO;
using Microsoft.Win32;

namespace PixelShare.Services;

/// <summary>
/// Starting at sign-in, so the tray icon is there without anyone opening the program.
///
/// Per-user, not per-machine: two accounts on a shared PC each get their own copy acting as their
/// own device, and this never needs a prompt before doing it. The argument is how the process
/// tells that apart from somebody launching it by hand.
/// </summary>
internal sealed class RunAtStart : IRunAtStart
{
    public const string BackgroundArgument = "--background";

    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PixelShare";

    private readonly string _exePath;

    /// <summary>
    /// If there is no process path this falls back to "", and Set then does nothing.
    /// </summary>
    public RunAtStart(string? exePath = null) => _exePath = exePath ?? Environment.ProcessPath ?? "";

    /// <summary>
    /// The path is quoted so a folder name with spaces still parses as one argument, with the
    /// background flag after it.
    /// </summary>
    public static string Command(string exePath) => $"\"{exePath}\" {BackgroundArgument}";

    public bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                // The setting counts as enabled only if the stored command matches this exe's
                // command, ignoring case. An entry that points at another path reads as off.
                return key?.GetValue(ValueName) is string value
                    && string.Equals(value, Command(_exePath), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // A key that can't be read is reported as off.
                return false;
            }
        }
    }

    public void Set(bool enabled)
    {
        if (_exePath.Length == 0) return;
        try
        {
            // The key lives under HKCU, so creating it never needs elevation.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (enabled)
                key.SetValue(ValueName, Command(_exePath), RegistryValueKind.String);
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            FileLog.Error("run at start: " + ex.Message);
        }
    }
}
