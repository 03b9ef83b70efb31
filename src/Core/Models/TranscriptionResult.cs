/*
 * Record holding transcribed text with its timestamps, a final flag and a latency that defaults to
 * zero.
 */
namespace IceWhisper.Core.Models;

public sealed record TranscriptionResult(
    string Text,
    IReadOnlyList<TimeSpan> Timestamps,
    bool IsFinal,
    double LatencyMs = 0);
