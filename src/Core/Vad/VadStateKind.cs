/*
 * Three voice-activity states: silence, speech, and speech ending.
 */
namespace IceWhisper.Core.Vad;

public enum VadStateKind
{
    Silence,
    Speech,
    SpeechEnding
}
