using System.Runtime.Versioning;
using Microsoft.Win32;

namespace IceWhisper.Platform;

/// <summary>
/// Launch at login through the current user's Run key in the registry.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "IceWhisper";

    /// <summary>
    /// True only when the Run entry starts this executable, so an entry left by a moved install
    /// counts as disabled and is rewritten.
    /// </summary>
    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string command &&
               string.Equals(command, BuildCommand(), StringComparison.OrdinalIgnoreCase);
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            key.SetValue(ValueName, BuildCommand());
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    private static string BuildCommand()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of the running executable is unknown.");
        return $"\"{executable}\"";
    }
}
