using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

/// <summary>
/// Processes audio chunks and emits completed speech segments.
/// </summary>
public interface ISpeechSegmenter
{
    SpeechSegment? Process(AudioChunk chunk, bool isSpeechActive);

    /// <summary>
    /// Uses a 16000 Hz sample rate when the caller passes none.
    /// </summary>
    SpeechSegment? Flush(double sampleRateHz = 16000);

    void Reset();
}
