/*
 * A run of audio samples with start and end times; its duration is end minus start.
 */
namespace IceWhisper.Core.Models;

public sealed record SpeechSegment(
    float[] Samples,
    double SampleRateHz,
    DateTimeOffset StartTimeUtc,
    DateTimeOffset EndTimeUtc)
{
    public TimeSpan Duration => EndTimeUtc - StartTimeUtc;
}
