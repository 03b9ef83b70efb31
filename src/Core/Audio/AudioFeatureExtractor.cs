/*
 * Turns mono float audio into a normalized log-mel spectrogram. The constructor builds a Hann
 * window and a triangular mel filter bank once from the configuration. ExtractFeatures
 * reflect-pads the signal by half the FFT size and slides the window along it by the hop size. For
 * each frame it takes the FFT power spectrum, weights it with each mel filter and takes the log.
 * It then scales each mel row to zero mean and unit variance across frames and flattens the rows
 * mel-major into a FeatureTensor.
 */
using MathNet.Numerics.IntegralTransforms;
using System.Linq;
using System.Numerics;

namespace IceWhisper.Core.Audio;

public sealed class AudioFeatureExtractor
{
    /// <summary>
    /// Defaults give 25 ms windows every 10 ms at 16 kHz. WindowSize must not exceed NFft, because
    /// each windowed frame is copied into a buffer of NFft samples.
    /// </summary>
    public sealed record Configuration(
        double SampleRate = 16000,
        int MelBins = 128,
        int NFft = 512,
        int WindowSize = 400,
        int HopSize = 160,
        double MinFrequency = 0,
        double MaxFrequency = 8000);

    private readonly Configuration _configuration;
    private readonly float[] _window;
    private readonly float[][] _melFilterBank;

    public AudioFeatureExtractor(Configuration? configuration = null)
    {
        _configuration = configuration ?? new Configuration();
        _window = BuildHannWindow(_configuration.WindowSize);
        _melFilterBank = BuildMelFilterBank(_configuration);
    }

    public FeatureTensor ExtractFeatures(float[] audio)
    {
        if (audio is null)
        {
            throw new ArgumentNullException(nameof(audio));
        }

        if (audio.Length == 0)
        {
            // Empty input skips the pipeline and yields one all-zero frame of MelBins values.
            return new FeatureTensor(new float[_configuration.MelBins], _configuration.MelBins, 1);
        }

        // Padding NFft/2 samples on each side centers the frames on the signal (256 per side with
        // defaults).
        var padded = CenterPad(audio, _configuration.NFft / 2);
        // Integer division drops any partial hop: 16000 samples pad to 16512, and (16512 - 400) /
        // 160 = 100, so there are 101 frames. If the padded audio is shorter than a window, there
        // is still one frame.
        var frameCount = Math.Max(1, 1 + (padded.Length - _configuration.WindowSize) / _configuration.HopSize);
        var features = new float[_configuration.MelBins][];
        for (var i = 0; i < _configuration.MelBins; i++)
        {
            features[i] = new float[frameCount];
        }

        var spectrumSize = _configuration.NFft / 2 + 1;
        var power = new float[spectrumSize];

        for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            var start = frameIndex * _configuration.HopSize;
            // This count is smaller than WindowSize only when the whole padded signal is shorter
            // than one window; the rest of the frame then stays zero.
            var copyCount = Math.Min(start + _configuration.WindowSize, padded.Length) - start;
            // A new zeroed buffer for each frame means samples past WindowSize act as zero
            // padding: 400 windowed samples are followed by 112 zeros.
            var frameBuffer = new Complex[_configuration.NFft];

            if (copyCount > 0)
            {
                for (var i = 0; i < copyCount; i++)
                {
                    frameBuffer[i] = new Complex(padded[start + i] * _window[i], 0);
                }
            }

            // Matlab options give an unscaled forward transform, so the power below is divided by
            // NFft by hand.
            Fourier.Forward(frameBuffer, FourierOptions.Matlab);
            for (var freqIndex = 0; freqIndex < spectrumSize; freqIndex++)
            {
                var real = frameBuffer[freqIndex].Real;
                var imaginary = frameBuffer[freqIndex].Imaginary;
                // Only the first NFft/2 + 1 bins (257 with defaults) are kept, since a real
                // input's spectrum mirrors itself.
                power[freqIndex] = (float)(((real * real) + (imaginary * imaginary)) / _configuration.NFft);
            }

            for (var melIndex = 0; melIndex < _configuration.MelBins; melIndex++)
            {
                var filterValue = Dot(_melFilterBank[melIndex], power);
                // A floor of 1e-10 keeps silent bands at ln(1e-10) ≈ -23 instead of negative
                // infinity.
                features[melIndex][frameIndex] = MathF.Log(MathF.Max(filterValue, 1e-10f));
            }
        }

        NormalizePerFeature(features, frameCount);

        // Layout is row-major by mel bin: value (mel, frame) sits at mel * frameCount + frame.
        var flat = new float[_configuration.MelBins * frameCount];
        for (var melIndex = 0; melIndex < _configuration.MelBins; melIndex++)
        {
            for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
            {
                flat[melIndex * frameCount + frameIndex] = features[melIndex][frameIndex];
            }
        }

        return new FeatureTensor(flat, _configuration.MelBins, frameCount);
    }

    /// <summary>
    /// Mirrors the signal without repeating the edge sample. For audio a0..a9 and pad 3, the left
    /// side is a3 a2 a1 and the right side is a8 a7 a6. Indices are clamped, so audio shorter than
    /// the pad repeats its end samples.
    /// </summary>
    private static float[] CenterPad(float[] audio, int padAmount)
    {
        if (padAmount <= 0)
        {
            return audio;
        }

        var padded = new float[audio.Length + 2 * padAmount];
        Array.Copy(audio, 0, padded, padAmount, audio.Length);

        // A single-sample input leaves both pads as zeros.
        if (audio.Length > 1)
        {
            for (var i = 0; i < padAmount; i++)
            {
                var reflectLeft = Math.Min(audio.Length - 1, padAmount - i);
                var reflectRight = Math.Max(0, audio.Length - 1 - padAmount + i);
                padded[i] = audio[reflectLeft];
                padded[padded.Length - 1 - i] = audio[reflectRight];
            }
        }

        return padded;
    }

    /// <summary>
    /// Symmetric Hann window that divides by N - 1, so both end samples are 0. Size 1 is
    /// special-cased to avoid dividing by zero.
    /// </summary>
    private static float[] BuildHannWindow(int windowSize)
    {
        if (windowSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size must be positive.");
        }

        if (windowSize == 1)
        {
            return new[] { 1f };
        }

        var window = new float[windowSize];
        for (var i = 0; i < windowSize; i++)
        {
            window[i] = 0.5f - (0.5f * MathF.Cos((2f * MathF.PI * i) / (windowSize - 1)));
        }

        return window;
    }

    /// <summary>
    /// Spaces MelBins + 2 points evenly on the mel scale, converts them to Hz and then to FFT bins
    /// with floor((NFft + 1) * hz / SampleRate). For example, 8000 Hz maps to floor(513 * 0.5) =
    /// 256. Filter f rises from point f-1 to point f and falls to point f+1.
    /// </summary>
    private static float[][] BuildMelFilterBank(Configuration configuration)
    {
        var fftBins = configuration.NFft / 2 + 1;
        var melMin = HzToMel(configuration.MinFrequency);
        var melMax = HzToMel(configuration.MaxFrequency);
        var melPoints = Linspace(melMin, melMax, configuration.MelBins + 2);
        var hzPoints = melPoints.Select(MelToHz).ToArray();
        var binPoints = hzPoints.Select(hz => (int)Math.Floor(((configuration.NFft + 1) * hz) / configuration.SampleRate)).ToArray();

        var filterBank = new float[configuration.MelBins][];
        for (var filter = 0; filter < configuration.MelBins; filter++)
        {
            filterBank[filter] = new float[fftBins];
        }

        for (var filter = 1; filter <= configuration.MelBins; filter++)
        {
            var leftBin = Math.Clamp(binPoints[filter - 1], 0, fftBins - 1);
            var centerBin = Math.Clamp(binPoints[filter], 0, fftBins - 1);
            var rightBin = Math.Clamp(binPoints[filter + 1], 0, fftBins - 1);

            // When two edges round to the same bin, that slope is empty. The center bin gets
            // weight 1 only from the falling loop, so if center and right coincide the filter may
            // be all zeros and its feature sits at the log floor.
            if (centerBin > leftBin)
            {
                for (var bin = leftBin; bin < centerBin; bin++)
                {
                    filterBank[filter - 1][bin] = (bin - leftBin) / (float)(centerBin - leftBin);
                }
            }

            if (rightBin > centerBin)
            {
                for (var bin = centerBin; bin < rightBin; bin++)
                {
                    filterBank[filter - 1][bin] = (rightBin - bin) / (float)(rightBin - centerBin);
                }
            }
        }

        return filterBank;
    }

    /// <summary>
    /// Uses the population variance. The std floor of sqrt(1e-5) ≈ 0.0032 makes a constant row come
    /// out as zeros rather than NaN.
    /// </summary>
    private static void NormalizePerFeature(float[][] features, int frameCount)
    {
        for (var feature = 0; feature < features.Length; feature++)
        {
            var row = features[feature];
            var mean = 0f;
            for (var frame = 0; frame < frameCount; frame++)
            {
                mean += row[frame];
            }
            mean /= frameCount;

            var variance = 0f;
            for (var frame = 0; frame < frameCount; frame++)
            {
                var centered = row[frame] - mean;
                variance += centered * centered;
            }
            variance /= frameCount;
            var std = MathF.Sqrt(MathF.Max(variance, 1e-5f));

            for (var frame = 0; frame < frameCount; frame++)
            {
                row[frame] = (row[frame] - mean) / std;
            }
        }
    }

    /// <summary>
    /// Runs over left's length; both filter rows and the power array hold NFft/2 + 1 values here.
    /// </summary>
    private static float Dot(float[] left, float[] right)
    {
        var sum = 0f;
        for (var i = 0; i < left.Length; i++)
        {
            sum += left[i] * right[i];
        }

        return sum;
    }

    /// <summary>
    /// Mel formula 2595·log10(1 + hz/700), for example 700 Hz → about 781 mel; MelToHz inverts it
    /// exactly.
    /// </summary>
    private static double HzToMel(double hz) => 2595 * Math.Log10(1 + (hz / 700d));

    private static double MelToHz(double mel) => 700 * (Math.Pow(10, mel / 2595d) - 1);

    /// <summary>
    /// Both endpoints are included; a count of 1 or less returns just the start.
    /// </summary>
    private static double[] Linspace(double start, double end, int count)
    {
        if (count <= 1)
        {
            return new[] { start };
        }

        var step = (end - start) / (count - 1);
        return Enumerable.Range(0, count).Select(i => start + (i * step)).ToArray();
    }
}
