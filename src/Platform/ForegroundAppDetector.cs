using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IceWhisper.Platform;

/// <summary>
/// Reads which window has focus and which process owns it.
/// </summary>
public sealed class ForegroundAppDetector
{
    // Process names (without ".exe") of terminals and shells, which get terminal typing.
    private static readonly HashSet<string> TerminalProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "OpenConsole", "conhost", "cmd", "powershell", "pwsh", "wsl", "bash",
        "mintty", "alacritty", "wezterm-gui", "ConEmu", "ConEmu64", "Hyper", "Tabby", "putty", "kitty"
    };

    /// <summary>Null when no window has focus, e.g. while the desktop is locked.</summary>
    public ForegroundAppInfo? DetectForegroundApp()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0)
        {
            return null;
        }

        GetWindowThreadProcessId(hwnd, out var processId);
        string processName;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process ended between the two calls.
            processName = "unknown";
        }

        return new ForegroundAppInfo(hwnd, (int)processId, processName, TerminalProcessNames.Contains(processName));
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
}
