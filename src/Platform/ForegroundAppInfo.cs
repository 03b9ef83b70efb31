namespace IceWhisper.Platform;

/// <summary>
/// The window that had focus when it was read; Hwnd and ProcessId identify the injection target.
/// </summary>
public sealed record ForegroundAppInfo(nint Hwnd, int ProcessId, string ProcessName, bool IsTerminal);
