/*
 * Tracks one dictation session: the text last injected, the process and window it went to, when it
 * was injected, and the raw segments gathered so far. ShouldContinue decides whether a new
 * dictation can extend the session. The static helpers decide whether a new transcript should
 * replace the earlier injected text, and join texts for the session.
 */
using System.Text.RegularExpressions;
using IceWhisper.Platform;

namespace IceWhisper.Core.Pipeline;

public sealed class DictationSession
{
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex PunctuationRegex = new(@"[^\w\s]", RegexOptions.Compiled);

    public string InjectedText { get; private set; } = "";
    public int InjectedLength { get; private set; }
    public bool HasInjectedText => InjectedLength > 0;
    public int? TargetProcessId { get; private set; }
    public nint? TargetWindowHandle { get; private set; }
    public string? TargetAppProcessName { get; private set; }
    public DateTime? LastInjectionTime { get; set; }
    public DictationContext? Context { get; set; }
    public List<string> RawSegments { get; private set; } = new();

    /// <summary>
    /// Overwrites the recorded text rather than appending to it; ShouldContinue measures its
    /// timeout from the time set here.
    /// </summary>
    public void RecordInjection(string text)
    {
        InjectedText = text;
        InjectedLength = text.Length;
        LastInjectionTime = DateTime.UtcNow;
    }

    public void AddRawSegment(string text)
    {
        RawSegments.Add(text);
    }

    public void SetTargetForegroundApp(ForegroundAppInfo? app)
    {
        // A null app clears all three target fields.
        TargetProcessId = app?.ProcessId;
        TargetWindowHandle = app?.Hwnd;
        TargetAppProcessName = app?.ProcessName;
    }

    public bool ShouldContinue(ForegroundAppInfo? app, TimeSpan timeout)
        => ShouldContinue(app?.ProcessId, app?.Hwnd, timeout);

    /// <summary>
    /// Every check must pass: text was injected, an injection time exists, the process id and
    /// window handle are both non-null and equal, and less than timeout has elapsed. Example: an
    /// injection 3 s ago with a 5 s timeout in the same window returns true.
    /// </summary>
    public bool ShouldContinue(int? processId, nint? hwnd, TimeSpan timeout)
    {
        if (!HasInjectedText || !LastInjectionTime.HasValue)
        {
            return false;
        }

        if (TargetProcessId is null || processId is null || TargetProcessId != processId)
        {
            return false;
        }

        if (TargetWindowHandle is null || hwnd is null || TargetWindowHandle.Value != hwnd.Value)
        {
            return false;
        }

        return (DateTime.UtcNow - LastInjectionTime.Value) < timeout;
    }

    public void Reset()
    {
        InjectedText = "";
        InjectedLength = 0;
        TargetProcessId = null;
        TargetWindowHandle = null;
        TargetAppProcessName = null;
        LastInjectionTime = null;
        Context = null;
        // A new list is assigned rather than clearing the old one, so a list reference obtained
        // earlier keeps its contents.
        RawSegments = new List<string>();
    }

    public static bool ShouldReplacePriorInjection(string previous, string candidate, bool usedFallback)
    {
        // Both texts are normalized before comparing, and an empty result on either side means no
        // replacement; usedFallback raises both thresholds of the token test.
        var normalizedPrevious = NormalizeForComparison(previous);
        var normalizedCandidate = NormalizeForComparison(candidate);
        if (string.IsNullOrEmpty(normalizedPrevious) || string.IsNullOrEmpty(normalizedCandidate))
        {
            return false;
        }

        if (normalizedCandidate == normalizedPrevious ||
            normalizedCandidate.Contains(normalizedPrevious, StringComparison.Ordinal))
        {
            return true;
        }

        if (normalizedPrevious.Contains(normalizedCandidate, StringComparison.Ordinal) &&
            (double)normalizedCandidate.Length / normalizedPrevious.Length >= 0.9)
        {
            return true;
        }

        // Example: previous "send the report today" (21 characters) and candidate "send report
        // today please" (24 characters) share 3 of the 4 previous words, an overlap of 0.75 and a
        // length ratio of 1.14, which passes without fallback and fails with it.
        var tokenOverlap = TokenOverlap(normalizedPrevious, normalizedCandidate);
        var minOverlap = usedFallback ? 0.85 : 0.65;
        var minLengthRatio = usedFallback ? 0.9 : 0.75;
        var lengthRatio = (double)normalizedCandidate.Length / normalizedPrevious.Length;
        return tokenOverlap >= minOverlap && lengthRatio >= minLengthRatio;
    }

    /// <summary>
    /// Joins with a single space, and returns the other side unchanged when either one is null or
    /// empty.
    /// </summary>
    public static string AppendSessionText(string existing, string appended)
    {
        if (string.IsNullOrEmpty(existing))
        {
            return appended;
        }

        if (string.IsNullOrEmpty(appended))
        {
            return existing;
        }

        return existing + " " + appended;
    }

    /// <summary>
    /// Lower-cases the text, turns each character that is neither a word character nor whitespace
    /// into a space, and collapses runs of whitespace, so "Hello, World!" becomes "hello world".
    /// </summary>
    private static string NormalizeForComparison(string value)
    {
        var lower = value.ToLowerInvariant();
        var noPunct = PunctuationRegex.Replace(lower, " ");
        return WhitespaceRegex.Replace(noPunct, " ").Trim();
    }

    /// <summary>
    /// The fraction of a's distinct words that also occur in b; it is not symmetric, and it is 0
    /// when a has no words.
    /// </summary>
    private static double TokenOverlap(string a, string b)
    {
        var tokensA = new HashSet<string>(a.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var tokensB = new HashSet<string>(b.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (tokensA.Count == 0)
        {
            return 0;
        }

        var overlap = new HashSet<string>(tokensA);
        overlap.IntersectWith(tokensB);
        return (double)overlap.Count / tokensA.Count;
    }
}
