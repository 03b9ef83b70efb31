/*
 * Text from one streamed chunk, a final flag, and per-stage timings.
 */
namespace IceWhisper.Core.Models;

public sealed record StreamingChunkResult(
    string Text,
    bool IsFinal,
    double LatencyMs,
    double FeatureMs,
    double EncoderMs,
    double DecoderMs);
