/*
 * Holds the streaming-transcription settings as sample counts, clamping the constructor's
 * arguments into usable ranges.
 */
namespace IceWhisper.Core.Pipeline;

public sealed record StreamingOptions
{
    public StreamingOptions(
        bool enabled = true,
        int chunkSamples = 320 * 16,
        int minSamplesForPartial = 320 * 8,
        int leftContextSamples = 320 * 100,
        int rightContextSamples = 0,
        int maxContextSamples = 320 * 125,
        int maxConsecutiveFailures = 3)
    {
        Enabled = enabled;
        // Chunk sizes and the failure limit are clamped to at least 1, context sizes to at least 0.
        ChunkSamples = Math.Max(1, chunkSamples);
        MinSamplesForPartial = Math.Max(1, minSamplesForPartial);
        LeftContextSamples = Math.Max(0, leftContextSamples);
        RightContextSamples = Math.Max(0, rightContextSamples);
        // At least 2048, and never less than left context plus right context plus one chunk; with
        // the defaults that is max(40000, 32000 + 0 + 5120) = 40000.
        MaxContextSamples = Math.Max(Math.Max(2048, maxContextSamples), LeftContextSamples + RightContextSamples + ChunkSamples);
        MaxConsecutiveFailures = Math.Max(1, maxConsecutiveFailures);
    }

    public bool Enabled { get; init; }
    public int ChunkSamples { get; init; }
    public int MinSamplesForPartial { get; init; }
    public int LeftContextSamples { get; init; }
    public int RightContextSamples { get; init; }
    public int MaxContextSamples { get; init; }
    public int MaxConsecutiveFailures { get; init; }
}
