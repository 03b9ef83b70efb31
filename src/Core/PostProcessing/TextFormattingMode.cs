/*
 * Formatting modes taken by GenerateAsync, plus a two-value setting for voice-command strictness.
 */
namespace IceWhisper.Core.PostProcessing;

public enum TextFormattingMode
{
    Raw,
    Clean,
    Email,
    Code,
    Bullets,
    Custom
}

public enum VoiceCommandStrictness
{
    Auto,
    ExplicitPrefix
}
