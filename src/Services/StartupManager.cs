using System;
using Microsoft.Win32;

namespace CustomVKBw.Services;

/// <summary>
/// Manages the per-user (HKCU) launch-on-login entry for the app via
/// Microsoft's own Run key. No registry I/O at startup unless the user
/// explicitly toggles it; nothing written under HKLM (no admin required).
/// </summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EasyGlifi";

    /// <summary>True if the Run-key value exists and points at *any* path
    /// (we don't verify it's still the current exe — that drift is what
    /// the reconcile path fixes).</summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
                // A blank value or a value that is not a string counts as disabled.
                return key?.GetValue(ValueName) is string s && !string.IsNullOrWhiteSpace(s);
            }
            catch { return false; }
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            // Creates the Run key if it is absent, so enabling also works on a profile that lacks
            // it.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                          ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null) return;

            if (enabled)
            {
                // ProcessPath can be null. In that case enabling silently does nothing, and any
                // existing value is left as it was.
                var processPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(processPath))
                    key.SetValue(ValueName, $"\"{processPath}\" --autostart", RegistryValueKind.String);
            }
            else
            {
                // Disabling when no value exists is not an error.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch { }
    }

    /// <summary>Re-writes the stored exe path so it stays accurate after an
    /// update or a folder move. A no-op if autostart isn't enabled.</summary>
    public static void RefreshPathIfEnabled()
    {
        if (IsEnabled)
            SetEnabled(true);
    }
}
