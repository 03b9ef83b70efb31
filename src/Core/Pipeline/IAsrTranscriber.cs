using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

/// <summary>
/// Transcribes a complete audio buffer into text.
/// </summary>
public interface IAsrTranscriber
{
    /// <summary>
    /// Omitting cancellationToken passes a token that never signals cancellation.
    /// </summary>
    TranscriptionResult Transcribe(float[] audio, CancellationToken cancellationToken = default);
}
