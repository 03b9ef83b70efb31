/*
 * Record describing one audio chunk: its index, sample counts for it and its left and right
 * context, the sample rate, and first and final flags.
 */
namespace IceWhisper.Core.Models;

public sealed record StreamingContext(
    int ChunkIndex,
    int ChunkSamples,
    int LeftContextSamples,
    int RightContextSamples,
    int SampleRateHz,
    bool IsFirstChunk,
    bool IsFinalChunk);
