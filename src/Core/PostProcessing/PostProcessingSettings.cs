namespace IceWhisper.Core.PostProcessing;

public sealed record PostProcessingSettings(
    bool IsEnabled,
    bool AiFormattingEnabled,
    bool VoiceCommandsEnabled,
    TextFormattingMode SelectedMode,
    string? SelectedFormatterModelId)
{
    /// <summary>
    /// Post-processing and voice commands on, AI formatting off, Raw mode, no formatter model.
    /// </summary>
    public static PostProcessingSettings Default { get; } = new(true, false, true, TextFormattingMode.Raw, null);
}
