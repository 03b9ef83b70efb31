/*
 * Formats dictated text through a pluggable engine and falls back to the input whenever formatting
 * cannot be used. AiFormatter clamps every input to its limits, builds a mode-specific prompt with
 * optional escaped context sections, then runs the engine under a timeout. It returns the clamped
 * input with UsedFallback set when the engine is unavailable, throws, times out or yields blank
 * output. RuleBasedFormatterEngine, the default, ignores the prompt and rewrites text locally with
 * regular expressions, while NoOpFormatterEngine reports itself unavailable. Warmup is started in
 * the background at most once per formatter instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// Result of one format call; LatencyMs is stopwatch time from the start of FormatAsync, and
/// ErrorDescription is null only on the success path.
/// </summary>
public sealed record AiFormatterOutput(
    string Text,
    double LatencyMs,
    bool UsedFallback,
    string? ErrorDescription);

/// <summary>
/// Formats without a model: the prompt is ignored and the mode alone picks a local transform, so it
/// is always available and warmup does nothing.
/// </summary>
public sealed class RuleBasedFormatterEngine : IAiFormatterEngine
{
    public string Name => "rule-based";

    public bool IsAvailable => true;

    public string? AvailabilityReason => null;

    public Task WarmupAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Completes synchronously and never observes the token; an unrecognised mode returns the text
    /// unchanged.
    /// </summary>
    public Task<string> GenerateAsync(string text, string prompt, TextFormattingMode mode, string? customPrompt, CancellationToken cancellationToken = default)
    {
        var formatted = mode switch
        {
            TextFormattingMode.Raw => text,
            TextFormattingMode.Clean => NormalizeSentenceCase(text),
            TextFormattingMode.Email => MakeEmail(text),
            TextFormattingMode.Code => MakeCodeComment(text),
            TextFormattingMode.Bullets => MakeBullets(text),
            TextFormattingMode.Custom => ApplyCustom(text, customPrompt),
            _ => text
        };
        return Task.FromResult(formatted);
    }

    /// <summary>
    /// Fillers must stand as whole words, so "umbrella" is untouched; a following comma and
    /// whitespace go with the filler, and the " " put in its place is collapsed later.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FillerPattern =
        new(@"\b(um|uh|you know|I mean|basically|so yeah|kind of|sort of)\b[,]?\s*",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Replace makes one pass, so "the the cat" becomes "the cat" but "go go go" only becomes "go
    /// go"; the first occurrence's casing is kept.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RepeatedWordPattern =
        new(@"\b(\w+)\s+\1\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Collapses only runs of plain spaces; tabs and newlines are left alone.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex MultipleSpacesPattern =
        new(@" {2,}",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// "hello , world" becomes "hello, world".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SpaceBeforePunctuationPattern =
        new(@"\s+([.,!?;:])",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Only one trailing conjunction goes per call: "call me and so" becomes "call me and".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TrailingConjunctionPattern =
        new(@"\s+\b(and|but|so|or)\b[.,]?\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Also reduces the whitespace after the punctuation to a single space.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SentenceBoundaryPattern =
        new(@"([.!?])\s+(\w)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Stages run in order: fillers, repeats, spaces, punctuation spacing, trailing conjunction,
    /// then capitals and a final period; if cleanup leaves nothing, the original untrimmed text is
    /// returned, so "um" comes back as "um".
    /// </summary>
    private static string NormalizeSentenceCase(string text)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return text;

        var result = FillerPattern.Replace(trimmed, " ");
        result = RepeatedWordPattern.Replace(result, "$1");
        result = MultipleSpacesPattern.Replace(result, " ");
        result = SpaceBeforePunctuationPattern.Replace(result, "$1");
        result = result.Trim();

        if (string.IsNullOrEmpty(result)) return text;

        // Drops a dangling conjunction at the end of the utterance, e.g. "call me and" becomes
        // "call me"; a lone "and" has no space before it and is kept.
        result = TrailingConjunctionPattern.Replace(result, "");
        result = result.Trim();

        if (string.IsNullOrEmpty(result)) return text;

        result = SentenceBoundaryPattern.Replace(result, m =>
            m.Groups[1].Value + " " + char.ToUpperInvariant(m.Groups[2].Value[0]));

        // result is non-empty here, so result[0] is safe; "hello world" ends as "Hello world.".
        result = char.ToUpperInvariant(result[0]) + result[1..];
        if (!result.EndsWith('.') && !result.EndsWith('!') && !result.EndsWith('?'))
            result += ".";

        return result;
    }

    /// <summary>
    /// Greeting and sign-off are joined with Environment.NewLine, leaving a blank line around the
    /// cleaned body.
    /// </summary>
    private static string MakeEmail(string text)
    {
        string normalized = NormalizeSentenceCase(text);
        return $"Hi,{Environment.NewLine}{Environment.NewLine}{normalized}{Environment.NewLine}{Environment.NewLine}Best,";
    }

    /// <summary>
    /// Splits the cleaned text only on '\n' and prefixes each piece with "// ", rejoining with
    /// Environment.NewLine.
    /// </summary>
    private static string MakeCodeComment(string text)
    {
        var lines = NormalizeSentenceCase(text)
            .Split('\n')
            .Select(line => "// " + line);

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Splits the raw text, dropping the delimiters, and cleans each piece on its own, so "buy
    /// milk. call mom" gives "- Buy milk." and "- Call mom.".
    /// </summary>
    private static string MakeBullets(string text)
    {
        var parts = text
            .Split(['.', '!', '?', ';', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .ToArray();

        // Input made only of delimiters or whitespace yields a single bullet of the cleaned whole
        // text.
        if (parts.Length == 0)
            return $"- {NormalizeSentenceCase(text)}";

        return string.Join(Environment.NewLine, parts.Select(part => $"- {NormalizeSentenceCase(part)}"));
    }

    /// <summary>
    /// Keywords are tested in order uppercase, lowercase, title, so a prompt naming both cases gets
    /// uppercase; a null or unmatched prompt returns the text as-is.
    /// </summary>
    private static string ApplyCustom(string text, string? customPrompt)
    {
        string lower = customPrompt?.ToLowerInvariant() ?? string.Empty;

        if (lower.Contains("uppercase", StringComparison.Ordinal))
            return text.ToUpperInvariant();

        if (lower.Contains("lowercase", StringComparison.Ordinal))
            return text.ToLowerInvariant();

        // Splits on single spaces only, so "hELLO  wORLD" becomes "Hello World" with the double
        // space lost.
        if (lower.Contains("title", StringComparison.Ordinal))
            return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(CapitalizeWord));

        return text;
    }

    private static string CapitalizeWord(string word)
    {
        if (string.IsNullOrEmpty(word)) return word;
        return char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
    }
}

/// <summary>
/// Reports itself unavailable; AiFormatter checks IsAvailable first, so GenerateAsync throws only
/// when called directly.
/// </summary>
public sealed class NoOpFormatterEngine : IAiFormatterEngine
{
    public string Name => "noop";

    public bool IsAvailable => false;

    public string? AvailabilityReason => "disabled";

    public Task WarmupAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<string> GenerateAsync(string text, string prompt, TextFormattingMode mode, string? customPrompt, CancellationToken cancellationToken = default)
    {
        throw new InvalidOperationException("Formatter backend unavailable.");
    }
}

/// <summary>
/// Wraps one engine; the warmup flag is the only state that changes after construction.
/// </summary>
public sealed class AiFormatter
{
    private readonly IAiFormatterEngine _engine;
    private readonly int _defaultTimeoutMs;
    private readonly AiFormatterLimits _limits;
    /// <summary>
    /// Set before the warmup task starts, so a failed warmup is not retried.
    /// </summary>
    private bool _didWarmup;
    private readonly object _warmupLock = new();

    public AiFormatter(IAiFormatterEngine? engine = null, int defaultTimeoutMs = 2000, AiFormatterLimits? limits = null)
    {
        _engine = engine ?? new RuleBasedFormatterEngine();
        // Timeouts have a 100 ms floor: a value of 0 becomes 100.
        _defaultTimeoutMs = Math.Max(100, defaultTimeoutMs);
        _limits = limits ?? new AiFormatterLimits(6000, 8000, 2000, 1200, 800, 2000);
    }

    /// <summary>
    /// Preload formatter dependencies without blocking the caller.
    /// </summary>
    public void PrewarmIfNeeded()
    {
        // The flag is left unset here, so every call while unavailable just repeats this check.
        if (!_engine.IsAvailable)
        {
            return;
        }

        lock (_warmupLock)
        {
            if (_didWarmup)
            {
                return;
            }

            _didWarmup = true;
        }

        // Fire-and-forget: no token is passed, and any exception is swallowed so it cannot surface
        // as an unobserved task fault.
        _ = Task.Run(async () =>
        {
            try
            {
                await _engine.WarmupAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Passes null for context and previous injection, which leaves those sections out of the
    /// prompt.
    /// </summary>
    public async Task<AiFormatterOutput> FormatAsync(
        string text,
        TextFormattingMode mode,
        string? customPrompt,
        int? timeoutMs = null,
        CancellationToken cancellationToken = default)
    {
        return await FormatAsync(text, mode, customPrompt, null, null, timeoutMs, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AiFormatterOutput> FormatAsync(
        string text,
        TextFormattingMode mode,
        string? customPrompt,
        string? context,
        string? previousInjection,
        int? timeoutMs = null,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        int effectiveTimeout = Math.Max(100, timeoutMs ?? _defaultTimeoutMs);
        // Formatting never waits for warmup; the first call only starts it.
        PrewarmIfNeeded();

        // text must be non-null, since Clamp reads its Length before the try block.
        var guardedText = Clamp(text, _limits.MaxInputCharacters);
        var guardedCustomPrompt = customPrompt is null ? null : Clamp(customPrompt, _limits.MaxCustomPromptCharacters);
        var guardedContext = context is null ? null : Clamp(context, _limits.MaxContextCharacters);
        var guardedPreviousInjection = previousInjection is null ? null : Clamp(previousInjection, _limits.MaxPreviousInjectionCharacters);

        if (!_engine.IsAvailable)
        {
            return new AiFormatterOutput(
                guardedText,
                sw.Elapsed.TotalMilliseconds,
                true,
                _engine.AvailabilityReason ?? "formatter backend unavailable");
        }

        string prompt = BuildContextAwarePrompt(guardedText, mode, guardedCustomPrompt, guardedContext, guardedPreviousInjection);
        // The whole prompt is clamped again, so an oversized prompt loses its tail, the later
        // sections first.
        string guardedPromptText = Clamp(prompt, _limits.MaxPromptCharacters);

        try
        {
            var formatted = await RunWithTimeoutAsync(
                () => _engine.GenerateAsync(guardedText, guardedPromptText, mode, guardedCustomPrompt, cancellationToken),
                effectiveTimeout,
                cancellationToken).ConfigureAwait(false);

            // Blank engine output counts as fallback: the clamped input is returned with a
            // message.
            var sanitized = formatted.Trim();
            var clampedOutput = Clamp(sanitized.Length == 0 ? guardedText : sanitized, _limits.MaxOutputCharacters);

            return new AiFormatterOutput(
                clampedOutput,
                sw.Elapsed.TotalMilliseconds,
                sanitized.Length == 0,
                sanitized.Length == 0 ? "formatter produced empty output" : null);
        }
        catch (TimeoutException ex)
        {
            return new AiFormatterOutput(guardedText, sw.Elapsed.TotalMilliseconds, true, ex.Message);
        }
        catch (Exception ex)
        {
            // Also catches OperationCanceledException, so cancellation becomes a fallback result
            // instead of propagating.
            return new AiFormatterOutput(guardedText, sw.Elapsed.TotalMilliseconds, true, ex.Message);
        }
    }

    /// <summary>
    /// On timeout the operation task is not awaited and keeps running; its result is dropped.
    /// </summary>
    private static async Task<string> RunWithTimeoutAsync(
        Func<Task<string>> operation,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        // The delay token is the caller's token, so cancelling ends the delay early and is not
        // taken as a timeout; the engine's own reaction to the token then decides the outcome.
        var operationTask = operation();
        var timeoutTask = Task.Delay(timeoutMs, cancellationToken);

        if (await Task.WhenAny(operationTask, timeoutTask).ConfigureAwait(false) == timeoutTask && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("formatter timed out");
        }

        return await operationTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Reached only through the default branch of BuildContextAwarePrompt; an unrecognised mode
    /// makes the text itself the prompt.
    /// </summary>
    private static string BuildPrompt(string text, TextFormattingMode mode, string? customPrompt)
    {
        return mode switch
        {
            TextFormattingMode.Raw => "Return text exactly as-is.",
            TextFormattingMode.Clean => "Fix grammar, punctuation, and capitalization while preserving meaning.",
            TextFormattingMode.Email => "Rewrite as a concise professional email. Output only the email text.",
            TextFormattingMode.Code => "Rewrite as concise code comments. Output only comments.",
            TextFormattingMode.Bullets => "Rewrite as concise bullet points. Output only bullets.",
            TextFormattingMode.Custom => customPrompt ?? "Apply user custom formatting preferences.",
            _ => text
        };
    }

    /// <summary>
    /// Raw returns its instruction alone; other modes append non-blank context and previous
    /// injection as tagged blocks separated by blank lines, and Custom uses a given custom prompt
    /// verbatim.
    /// </summary>
    private static string BuildContextAwarePrompt(string text, TextFormattingMode mode, string? customPrompt, string? context, string? previousInjection)
    {
        string basePrompt = mode switch
        {
            TextFormattingMode.Raw => "Return text exactly as-is.",
            TextFormattingMode.Clean => "You are a dictation formatter. Fix grammar, punctuation, and capitalization while preserving the speaker's meaning. Remove filler words (um, uh, like, you know). Output ONLY the corrected text, nothing else.",
            TextFormattingMode.Email => "You are a dictation formatter. Rewrite as a concise professional email. Output ONLY the email text, nothing else.",
            TextFormattingMode.Code => "You are a dictation formatter. Rewrite as concise code comments. Output ONLY the comments, nothing else.",
            TextFormattingMode.Bullets => "You are a dictation formatter. Rewrite as concise bullet points. Output ONLY the bullet points, nothing else.",
            TextFormattingMode.Custom => customPrompt ?? "Apply user custom formatting preferences. Output ONLY the formatted text, nothing else.",
            _ => BuildPrompt(text, mode, customPrompt)
        };

        if (mode == TextFormattingMode.Raw)
            return basePrompt;

        var sections = new List<string> { basePrompt };

        if (!string.IsNullOrWhiteSpace(context))
            sections.Add(BuildDelimitedSection("context", context));

        if (!string.IsNullOrWhiteSpace(previousInjection))
            sections.Add(BuildDelimitedSection("previous_injection", previousInjection));

        return string.Join("\n\n", sections);
    }

    private static string BuildDelimitedSection(string sectionName, string value)
    {
        // XML-escaping keeps the value from closing its tag: "a</context>" becomes
        // "a&lt;/context&gt;".
        var escaped = SecurityElement.Escape(value) ?? string.Empty;
        return $"<{sectionName}>{escaped}</{sectionName}>";
    }

    /// <summary>
    /// Keeps the first maxCharacters UTF-16 code units; shorter strings are returned unchanged.
    /// </summary>
    private static string Clamp(string value, int maxCharacters)
    {
        if (value.Length <= maxCharacters)
        {
            return value;
        }

        return value[..maxCharacters];
    }
}

/// <summary>
/// Record equality compares these dictionaries and the array by reference, not by content.
/// </summary>
public sealed record CustomVocabularySnapshot(
    Dictionary<string, string> Corrections,
    string[] AlwaysCapitalize,
    Dictionary<string, string> SubstringCorrections)
{
    /// <summary>
    /// Builds empty, ordinal case-insensitive dictionaries; the positional constructor keeps
    /// whatever comparers the caller's dictionaries use.
    /// </summary>
    public CustomVocabularySnapshot()
        : this(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Array.Empty<string>(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
    {
    }
}
