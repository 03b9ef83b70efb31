using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

/// <summary>
/// Incremental transcription contract used by provider implementations and tests.
/// </summary>
public interface IStreamingAsrTranscriber
{
    /// <summary>
    /// Takes one audio chunk plus its StreamingContext and returns that chunk's result.
    /// </summary>
    StreamingChunkResult TranscribeChunk(float[] audio, StreamingContext context);
}
