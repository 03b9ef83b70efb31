using System.Runtime.InteropServices;
using System.Text;

namespace IceWhisper.Platform;

/// <summary>
/// Describes the target of a dictation for the formatter: the foreground app and its window title.
/// Reads only local window state.
/// </summary>
public sealed class DictationContextReader : IDictationContextReader
{
    private readonly ForegroundAppDetector _foregroundAppDetector;

    public DictationContextReader(ForegroundAppDetector foregroundAppDetector)
    {
        _foregroundAppDetector = foregroundAppDetector;
    }

    public DictationContext ReadContext()
    {
        var app = _foregroundAppDetector.DetectForegroundApp();
        if (app is null)
        {
            // With no foreground app there is no snippet at all.
            return new DictationContext(null);
        }

        // Example result: "App: editor; Window: notes.txt; Terminal". The title and terminal parts
        // appear only when present.
        var snippet = $"App: {app.ProcessName}";
        var title = ReadWindowTitle(app.Hwnd);
        if (!string.IsNullOrWhiteSpace(title))
        {
            snippet += $"; Window: {title.Trim()}";
        }

        if (app.IsTerminal)
        {
            snippet += "; Terminal";
        }

        return new DictationContext(snippet);
    }

    private static string ReadWindowTitle(nint hwnd)
    {
        var length = GetWindowTextLengthW(hwnd);
        // Zero covers both a window with no title and a failed call.
        if (length <= 0)
        {
            return string.Empty;
        }

        // One extra slot holds the terminating null. GetWindowTextW counts it in nMaxCount, so a
        // title of length characters fits whole.
        var buffer = new StringBuilder(length + 1);
        GetWindowTextW(hwnd, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, StringBuilder lpString, int nMaxCount);
}
