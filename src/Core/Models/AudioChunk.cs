/*
 * A block of audio samples with its sample rate and timestamp.
 */
namespace IceWhisper.Core.Models;

public sealed record AudioChunk(
    float[] Samples,
    double SampleRateHz,
    DateTimeOffset TimestampUtc);
