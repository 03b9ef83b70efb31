/*
 * Streaming transcription contract fed audio chunks plus a speech-active flag. Partial results,
 * fallbacks and span timings come back through three settable callbacks.
 */
using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

public interface IStreamingProvider
{
    void StartRun();

    void Reset();

    void FeedChunk(AudioChunk chunk, bool isSpeechActive);

    Task WhenIdle();

    string CompletedTranscript();

    Action<StreamingUpdate>? OnPartialResult { get; set; }

    Action<ulong, string>? OnFallback { get; set; }

    Action<string, double, IReadOnlyDictionary<string, string>>? OnSpanComplete { get; set; }
}
