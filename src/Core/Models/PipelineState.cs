namespace IceWhisper.Core.Models;

/// <summary>
/// Coarse lifecycle states surfaced by dictation pipeline orchestration.
/// </summary>
public enum PipelineState
{
    /// <summary>
    /// Idle is value 0, so a default PipelineState reads as Idle.
    /// </summary>
    Idle,
    Capturing,
    SpeechDetected,
    Streaming,
    Transcribing
}
