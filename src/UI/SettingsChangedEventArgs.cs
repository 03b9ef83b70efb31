/*
 * Carries settings state for a change notification. Current post-processing settings, app
 * settings, vocabulary and profiles must be set at creation, while the previous app and
 * post-processing settings are optional and may be null.
 */
using IceWhisper.Core.Configuration;
using IceWhisper.Core.PostProcessing;

namespace IceWhisper.UI;

public sealed class SettingsChangedEventArgs
{
    public required PostProcessingSettings PostProcessingSettings { get; init; }

    public required AppSettingsSnapshot AppSettings { get; init; }

    public required CustomVocabularySnapshot VocabularySnapshot { get; init; }

    public required IReadOnlyList<AppProfile> Profiles { get; init; }

    public AppSettingsSnapshot? PreviousAppSettings { get; init; }

    public PostProcessingSettings? PreviousPostProcessingSettings { get; init; }
}
