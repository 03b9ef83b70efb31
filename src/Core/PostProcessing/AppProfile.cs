/*
 * Holds one application's formatting settings: process and display names, mode, auto-insert flag,
 * custom prompt and vocabulary overrides, with settable properties and a parameterless constructor
 * for initializers.
 */
using System;

namespace IceWhisper.Core.PostProcessing;

public sealed class AppProfile
{
    /// <summary>
    /// Each new instance gets a fresh random Id unless one is assigned afterwards.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string AppProcessName { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public TextFormattingMode FormattingMode { get; set; }
    public bool AutoInsert { get; set; } = true;
    public string? CustomPrompt { get; set; }
    public CustomVocabularySnapshot VocabularyOverrides { get; set; } = new();

    public AppProfile()
    {
    }

    public AppProfile(
        string appProcessName,
        string appName,
        TextFormattingMode formattingMode = TextFormattingMode.Raw,
        bool autoInsert = true,
        string? customPrompt = null,
        CustomVocabularySnapshot? vocabularyOverrides = null)
    {
        AppProcessName = appProcessName;
        AppName = appName;
        FormattingMode = formattingMode;
        AutoInsert = autoInsert;
        CustomPrompt = customPrompt;
        // A null override becomes an empty snapshot with case-insensitive dictionaries.
        VocabularyOverrides = vocabularyOverrides ?? new CustomVocabularySnapshot();
    }
}
