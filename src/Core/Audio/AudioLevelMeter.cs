/*
 * Measures the loudness of float samples as RMS and as a 0–1 level mapped linearly from -60 dB to
 * 0 dB.
 */
namespace IceWhisper.Core.Audio;

public sealed class AudioLevelMeter
{
    public float Rms(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
        {
            return 0f;
        }

        // The sum of squares is kept in double to limit rounding over long spans.
        double sum = 0d;
        for (var i = 0; i < samples.Length; i++)
        {
            var sample = samples[i];
            sum += sample * sample;
        }

        return (float)Math.Sqrt(Math.Max(sum / samples.Length, 0d));
    }

    public float NormalizedLevel(ReadOnlySpan<float> samples)
    {
        var rms = Rms(samples);
        if (rms <= 0f)
        {
            return 0f;
        }

        const float floorDb = -60f;
        var db = 20f * MathF.Log10(rms);
        // An RMS of 0.1 gives -20 dB, and (-20 + 60) / 60 ≈ 0.667. Anything below -60 dB gives 0.
        return (Math.Clamp(db, floorDb, 0f) - floorDb) / -floorDb;
    }
}
