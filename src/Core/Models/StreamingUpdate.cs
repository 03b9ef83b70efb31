/*
 * Record for one text update, carrying final and stable flags, a revision number, an audio sample
 * count and optional stage timings that default to zero.
 */
namespace IceWhisper.Core.Models;

public sealed record StreamingUpdate(
    string Text,
    bool IsFinal,
    bool IsStable,
    double LatencyMs,
    int Revision,
    int AudioSamples,
    double FeatureMs = 0,
    double EncoderMs = 0,
    double DecoderMs = 0);
