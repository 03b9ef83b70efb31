namespace IceWhisper.Platform;

/// <summary>
/// What was known about the target when a dictation started; the snippet is handed to the formatter.
/// </summary>
public sealed record DictationContext(string? FormatterContextSnippet);
