/*
 * Turns dictated text into text ready for insertion in three stages: an optional voice-command
 * pass, a custom-vocabulary pass, and an optional AI formatting call. The voice-command pass
 * replaces spoken phrases such as "new line" or "comma" with the characters they name, then
 * re-joins the tokens with punctuation-aware spacing. TextPostProcessor reads its mutable settings
 * once per call under a lock, so setters called from other threads only affect later calls. The
 * profile matched to the frontmost app overrides the selected mode and the insert flag. The result
 * carries the text, the names of the transforms applied, and timings for the deterministic and AI
 * stages.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// Records what a call ran with; SelectedMode holds the effective mode, which is the profile's mode
/// when a profile matched.
/// </summary>
public sealed record TextPostProcessingContext(
    PostProcessingAppInfo? FrontmostApp,
    TextFormattingMode SelectedMode,
    AppProfile? Profile,
    DateTime StartedAtUtc
);

/// <summary>
/// ShouldInject comes from the profile's AutoInsert and is true when no profile matched;
/// FallbackReason is set only when the AI formatter reports a fallback.
/// </summary>
public sealed record TextPostProcessingResult(
    string Text,
    bool ShouldInject,
    TextFormattingMode Mode,
    TextPostProcessingContext Context,
    IReadOnlyList<string> AppliedTransforms,
    double DeterministicLatencyMs,
    double AiLatencyMs,
    string? FallbackReason
);

public sealed class VoiceCommandProcessor
{
    private readonly VoiceCommandStrictness _strictness;
    /// <summary>
    /// Empty unless strictness is ExplicitPrefix; when non-empty, only phrases spoken right after
    /// these words are replaced.
    /// </summary>
    private readonly string[] _prefixWords;
    private readonly IReadOnlyList<PhraseReplacement> _replacements;
    /// <summary>
    /// Width of the longest phrase in words, which caps the window LongestMatch tries (2 for the
    /// table below).
    /// </summary>
    private readonly int _maxCommandWords;

    public VoiceCommandProcessor(
        VoiceCommandStrictness strictness = VoiceCommandStrictness.Auto,
        string explicitPrefix = "command"
    )
    {
        _strictness = strictness;
        // The prefix is split on whitespace and normalized, so "Command:" becomes "command". A
        // prefix that normalizes to nothing leaves the array empty, and Process then falls back to
        // plain matching.
        _prefixWords = strictness == VoiceCommandStrictness.ExplicitPrefix
            ? explicitPrefix
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeWord)
                .Where(word => !string.IsNullOrWhiteSpace(word))
                .ToArray()
            : Array.Empty<string>();

        (string Phrase, string Output)[] definitions =
        {
            ("new paragraph", "\n\n"),
            ("new line", "\n"),
            ("question mark", "?"),
            ("exclamation mark", "!"),
            ("exclamation point", "!"),
            ("open quote", "\""),
            ("close quote", "\""),
            ("open paren", "("),
            ("close paren", ")"),
            ("semicolon", ";"),
            ("period", "."),
            ("comma", ","),
            ("colon", ":"),
            ("dash", "-"),
            ("hyphen", "-"),
            ("tab", "\t")
        };

        // Sorted by word count, longest first, so _replacements[0] always holds the longest
        // phrase; the ordinal tie-break only makes the order stable.
        _replacements = definitions
            .Select(definition => new PhraseReplacement(
                definition.Phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                definition.Output))
            .OrderByDescending(entry => entry.Words.Length)
            .ThenBy(entry => string.Join(" ", entry.Words), StringComparer.Ordinal)
            .ToArray();

        _maxCommandWords = _replacements.Count == 0 ? 1 : _replacements[0].Words.Length;
    }

    public string Process(string text)
    {
        // Null, empty or whitespace-only input is returned unchanged rather than normalized.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Splitting on whitespace discards the original spacing and line breaks; Render rebuilds
        // all spacing from the tokens.
        string[] tokens = text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length == 0)
        {
            return text;
        }

        var result = new List<string>(tokens.Length);
        int i = 0;

        while (i < tokens.Length)
        {
            // Prefix mode: with prefix "command", the tokens "command new line" become "\n" and
            // the loop advances by 3. A prefix not followed by a known phrase is kept as an
            // ordinary word.
            if (_prefixWords.Length is > 0)
            {
                if (!HasPrefix(tokens, i, _prefixWords))
                {
                    result.Add(tokens[i]);
                    i++;
                    continue;
                }

                var match = LongestMatch(tokens, i + _prefixWords.Length);
                if (match is null)
                {
                    result.Add(tokens[i]);
                    i++;
                    continue;
                }

                result.Add(match.Value.Replacement);
                i += _prefixWords.Length + match.Value.TokenCount;
                continue;
            }

            // Plain mode: "hello comma world" yields "hello", ",", "world", which Render joins as
            // "hello, world".
            var matchPlain = LongestMatch(tokens, i);
            if (matchPlain is null)
            {
                result.Add(tokens[i]);
                i++;
                continue;
            }

            result.Add(matchPlain.Value.Replacement);
            i += matchPlain.Value.TokenCount;
        }

        return Render(result);
    }

    private static bool HasPrefix(string[] tokens, int start, string[] prefixWords)
    {
        // A prefix that would run past the last token cannot match.
        if (start + prefixWords.Length > tokens.Length)
        {
            return false;
        }

        for (int i = 0; i < prefixWords.Length; i++)
        {
            if (!string.Equals(NormalizeWord(tokens[start + i]), prefixWords[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tries the widest window first, so a two-word phrase is matched before any one-word phrase.
    /// Tokens are normalized before comparing, so "Period." and "PERIOD" both match "period".
    /// Returns the replacement and how many tokens it consumed.
    /// </summary>
    private (string Replacement, int TokenCount)? LongestMatch(string[] tokens, int start)
    {
        if (start >= tokens.Length)
        {
            return null;
        }

        int remaining = tokens.Length - start;
        // Near the end of the input the window shrinks, e.g. with one token left only one-word
        // phrases are tried.
        int maxWordsForWindow = Math.Min(_maxCommandWords, remaining);

        for (int width = maxWordsForWindow; width >= 1; width--)
        {
            var normalized = new string[width];
            for (int offset = 0; offset < width; offset++)
            {
                normalized[offset] = NormalizeWord(tokens[start + offset]);
            }

            foreach (var candidate in _replacements)
            {
                if (candidate.Words.Length != width)
                {
                    continue;
                }

                if (candidate.Words.SequenceEqual(normalized, StringComparer.Ordinal))
                {
                    return (candidate.Replacement, width);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Trims whitespace, then the listed brackets, quotes and punctuation from both ends, then
    /// lowercases: "(Comma)" becomes "comma". A token made only of these characters becomes empty
    /// and matches no phrase.
    /// </summary>
    private static string NormalizeWord(string token)
    {
        return token
            .Trim()
            .Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']', '{', '}', '<', '>')
            .ToLowerInvariant();
    }

    /// <summary>
    /// Joins tokens into text: line breaks, tabs and closing punctuation drop any trailing spaces
    /// so they attach to the preceding word, and other tokens go through AppendWord.
    /// </summary>
    private static string Render(IReadOnlyList<string> tokens)
    {
        string result = string.Empty;
        bool inDoubleQuote = false;

        foreach (string token in tokens)
        {
            switch (token)
            {
                case "\n\n":
                case "\n":
                case "\t":
                    TrimTrailingSpaces(ref result);
                    result += token;
                    break;
                case "!":
                case ")":
                case ",":
                case ".":
                case ":":
                case ";":
                case "?":
                    TrimTrailingSpaces(ref result);
                    result += token;
                    break;
                // An opening paren takes a leading space; AppendWord then joins the next word to
                // it with no space.
                case "(":
                    AppendWord(ref result, token, attachToPrevious: false);
                    break;
                // Quotes alternate open and close: the opening one takes a leading space and the
                // next word attaches to it, the closing one attaches to the word before and is
                // followed by a space. An unpaired quote leaves the state open for the rest of
                // the text.
                case "\"":
                    if (inDoubleQuote)
                    {
                        TrimTrailingSpaces(ref result);
                        result += token + " ";
                    }
                    else
                    {
                        AppendWord(ref result, token, attachToPrevious: false);
                    }

                    inDoubleQuote = !inDoubleQuote;
                    break;
                default:
                    AppendWord(ref result, token, attachToPrevious: false);
                    break;
            }
        }

        return NormalizeWhitespace(result);
    }

    /// <summary>
    /// Adds a single space before the word unless the text is empty or already ends in a space,
    /// line break, tab, '(' or '"'. For example, "say \"" plus "hi" gives "say \"hi".
    /// </summary>
    private static void AppendWord(ref string result, string word, bool attachToPrevious)
    {
        if (result.Length == 0)
        {
            result = word;
            return;
        }

        char last = result[^1];
        bool needsSpace = !(
            attachToPrevious
            || last is ' '
            || last is '\n'
            || last is '\t'
            || last is '('
            || last is '\"'
        );

        if (needsSpace)
        {
            result += ' ';
        }

        result += word;
    }

    private static void TrimTrailingSpaces(ref string text)
    {
        // Removes only spaces; a trailing line break or tab stays in place.
        while (text.Length > 0 && text[^1] == ' ')
        {
            text = text[..^1];
        }
    }

    /// <summary>
    /// Applies the regex passes in order: drop whitespace before , . ; : ! ?, drop whitespace after
    /// "(" and before ")", strip spaces on either side of line breaks, then collapse runs of
    /// spaces. The final Trim also removes leading and trailing line breaks and tabs, so a "new
    /// line" dictated at the very end does not survive.
    /// </summary>
    private static string NormalizeWhitespace(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        string normalized = text;
        foreach ((string pattern, string replacement) in new[]
        {
            (@"\s+([,.;:!?])", "$1"),
            (@"\(\s+", "("),
            (@"\s+\)", ")"),
            (@" +\n", "\n"),
            (@"\n +", "\n"),
            ("[ ]{2,}", " ")
        })
        {
            normalized = Regex.Replace(normalized, pattern, replacement);
        }

        return normalized.Trim();
    }

    private sealed record PhraseReplacement(string[] Words, string Replacement);
}

public sealed class TextPostProcessor
{
    private readonly VoiceCommandProcessor _voiceCommandProcessor;
    private readonly CustomVocabularyStore _vocabularyStore;
    private readonly AppProfileManager _appProfileManager;
    /// <summary>
    /// Guards the six mutable settings below, which the setters write and SnapshotSettings reads.
    /// </summary>
    private readonly object _settingsLock = new();

    private AiFormatter _aiFormatter;
    private bool _isEnabled;
    private bool _aiFormattingEnabled;
    private TextFormattingMode _selectedMode;
    private bool _voiceCommandsEnabled;
    /// <summary>
    /// When true and the mode is Clean with no previous injection, ProcessAsync skips the AI
    /// formatter.
    /// </summary>
    private bool _sourceHasPunctuation;

    public TextPostProcessor(
        VoiceCommandProcessor voiceCommandProcessor,
        CustomVocabularyStore vocabularyStore,
        AppProfileManager appProfileManager,
        AiFormatter aiFormatter,
        bool enabled,
        bool aiFormattingEnabled,
        TextFormattingMode selectedMode,
        bool voiceCommandsEnabled = true
    )
    {
        _voiceCommandProcessor = voiceCommandProcessor;
        _vocabularyStore = vocabularyStore;
        _appProfileManager = appProfileManager;
        _aiFormatter = aiFormatter;
        _isEnabled = enabled;
        _aiFormattingEnabled = aiFormattingEnabled;
        _selectedMode = selectedMode;
        _voiceCommandsEnabled = voiceCommandsEnabled;
    }

    public async Task<TextPostProcessingResult> ProcessAsync(
        string text,
        PostProcessingAppInfo? frontmostApp,
        string? context = null,
        string? previousInjection = null,
        CancellationToken cancellationToken = default
    )
    {
        var startedAtUtc = DateTime.UtcNow;
        // A null frontmost app passes a null process name to the profile lookup.
        var profile = _appProfileManager.ProfileForProcessName(frontmostApp?.ProcessName);
        // Settings are read once here, so a setter called while this call is awaiting the
        // formatter does not change this call's behaviour.
        var settings = SnapshotSettings();
        // When disabled, the original text is returned with no transforms and zero latencies, but
        // the profile still decides the mode and whether to inject.
        if (!settings.Enabled)
        {
            return new TextPostProcessingResult(
                Text: text,
                ShouldInject: profile?.AutoInsert ?? true,
                Mode: profile?.FormattingMode ?? settings.SelectedMode,
                Context: new TextPostProcessingContext(
                    FrontmostApp: frontmostApp,
                    SelectedMode: profile?.FormattingMode ?? settings.SelectedMode,
                    Profile: profile,
                    StartedAtUtc: startedAtUtc
                ),
                AppliedTransforms: Array.Empty<string>(),
                DeterministicLatencyMs: 0,
                AiLatencyMs: 0,
                FallbackReason: null
            );
        }

        var transforms = new List<string>();
        // Times only the voice-command and vocabulary passes; AI latency comes from the
        // formatter's own result.
        var deterministicWatch = Stopwatch.StartNew();

        var transformedText = text;
        if (settings.VoiceCommandsEnabled)
        {
            var commandPass = _voiceCommandProcessor.Process(transformedText);
            // A pass is listed in AppliedTransforms only when its output differs from its input by
            // ordinal comparison.
            if (!string.Equals(commandPass, transformedText, StringComparison.Ordinal))
            {
                transforms.Add("voice-commands");
            }

            transformedText = commandPass;
        }

        // The vocabulary pass runs whenever processing is enabled, receiving the profile's
        // overrides, or null when no profile matched.
        var vocabularyPass = _vocabularyStore.Apply(transformedText, profile?.VocabularyOverrides);
        if (!string.Equals(vocabularyPass, transformedText, StringComparison.Ordinal))
        {
            transforms.Add("custom-vocabulary");
        }

        deterministicWatch.Stop();

        var finalText = vocabularyPass;
        var formattingMode = profile?.FormattingMode ?? settings.SelectedMode;
        double aiLatencyMs = 0;
        string? fallbackReason = null;
        var hasPreviousInjection = !string.IsNullOrWhiteSpace(previousInjection);
        // Keeps already-punctuated source text as it is in Clean mode; having a previous injection
        // still sends the text to the formatter.
        var skipAiOnCleanKeep = settings.SourceHasPunctuation
            && formattingMode == TextFormattingMode.Clean
            && !hasPreviousInjection;

        // The AI stage needs AI formatting enabled, any mode other than Raw, and no clean-keep
        // skip.
        if (settings.AiFormattingEnabled
            && formattingMode != TextFormattingMode.Raw
            && !skipAiOnCleanKeep)
        {
            // "ai-format" is recorded before the call, so it appears even if the formatter leaves
            // the text unchanged or falls back.
            transforms.Add("ai-format");
            // Uses the formatter captured in the snapshot, so ReplaceAiFormatter during this await
            // does not affect this call.
            var aiResult = await settings.AiFormatter.FormatAsync(
                text: finalText,
                mode: formattingMode,
                customPrompt: profile?.CustomPrompt,
                context: context,
                previousInjection: previousInjection,
                cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            aiLatencyMs = aiResult.LatencyMs;
            // The formatter's text replaces the result even on fallback; only the reason is
            // recorded separately.
            finalText = aiResult.Text;

            if (aiResult.UsedFallback)
            {
                fallbackReason = aiResult.ErrorDescription;
            }
        }

        return new TextPostProcessingResult(
            Text: finalText,
            ShouldInject: profile?.AutoInsert ?? true,
            Mode: formattingMode,
            Context: new TextPostProcessingContext(
                FrontmostApp: frontmostApp,
                SelectedMode: formattingMode,
                Profile: profile,
                StartedAtUtc: startedAtUtc
            ),
            AppliedTransforms: transforms,
            DeterministicLatencyMs: deterministicWatch.Elapsed.TotalMilliseconds,
            AiLatencyMs: aiLatencyMs,
            FallbackReason: fallbackReason
        );
    }

    /// <summary>
    /// Each setter takes the lock so that a concurrent SnapshotSettings sees either the old value
    /// or the new one, never a partial set.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (_settingsLock)
        {
            _isEnabled = enabled;
        }
    }

    public void SetAiFormattingEnabled(bool enabled)
    {
        lock (_settingsLock)
        {
            _aiFormattingEnabled = enabled;
        }
    }

    public void SetSelectedMode(TextFormattingMode mode)
    {
        lock (_settingsLock)
        {
            _selectedMode = mode;
        }
    }

    public void SetVoiceCommandsEnabled(bool enabled)
    {
        lock (_settingsLock)
        {
            _voiceCommandsEnabled = enabled;
        }
    }

    public void SetSourceHasPunctuation(bool value)
    {
        lock (_settingsLock)
        {
            _sourceHasPunctuation = value;
        }
    }

    public void ReplaceAiFormatter(AiFormatter newFormatter)
    {
        lock (_settingsLock)
        {
            _aiFormatter = newFormatter;
        }
    }

    /// <summary>
    /// Copies every setting and the current formatter under one lock so a single call works from
    /// one consistent set of values.
    /// </summary>
    private (
        bool Enabled,
        bool AiFormattingEnabled,
        TextFormattingMode SelectedMode,
        bool VoiceCommandsEnabled,
        bool SourceHasPunctuation,
        AiFormatter AiFormatter
    ) SnapshotSettings()
    {
        lock (_settingsLock)
        {
            return (
                Enabled: _isEnabled,
                AiFormattingEnabled: _aiFormattingEnabled,
                SelectedMode: _selectedMode,
                VoiceCommandsEnabled: _voiceCommandsEnabled,
                SourceHasPunctuation: _sourceHasPunctuation,
                AiFormatter: _aiFormatter
            );
        }
    }
}
