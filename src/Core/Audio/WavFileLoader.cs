/*
 * Reads an audio file into one mono 16 kHz float array. Multichannel input is averaged down to
 * mono, and other sample rates are resampled to 16000. All samples are then drained into a growing
 * buffer, which is trimmed to the count actually read.
 */
using NAudio.Wave;

namespace IceWhisper.Core.Audio;

public static class WavFileLoader
{
    public static float[] LoadMono16kFloat(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("WAV path must not be empty.", nameof(path));
        }

        using var reader = new AudioFileReader(path);
        ISampleProvider provider = reader;

        if (provider.WaveFormat.Channels > 1)
        {
            provider = new AveragingDownmixSampleProvider(provider);
        }

        if (provider.WaveFormat.SampleRate != 16000)
        {
            provider = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(provider, 16000);
        }

        // The buffer starts at one second of audio.
        var samples = new float[16000];
        var totalSamples = 0;
        var scratch = new float[16000];

        int read;
        while ((read = provider.Read(scratch, 0, scratch.Length)) > 0)
        {
            var needed = totalSamples + read;
            if (needed > samples.Length)
            {
                // Capacity at least doubles, so long files need few resizes.
                Array.Resize(ref samples, Math.Max(needed, samples.Length * 2));
            }

            scratch.AsSpan(0, read).CopyTo(samples.AsSpan(totalSamples, read));
            totalSamples += read;
        }

        // An exact fit is returned as is, which avoids a final copy.
        if (totalSamples == samples.Length)
        {
            return samples;
        }

        var trimmed = new float[totalSamples];
        samples.AsSpan(0, totalSamples).CopyTo(trimmed);
        return trimmed;
    }
}
