/*
 * Presents an interleaved multichannel sample source as mono IEEE float at the same sample rate,
 * where each output sample is the average of one frame's channels.
 */
using NAudio.Wave;

namespace IceWhisper.Core.Audio;

internal sealed class AveragingDownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private float[] _sourceBuffer = [];

    public AveragingDownmixSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// count is in mono output samples, so count * channels source samples are read into a scratch
    /// buffer that only grows. For stereo, a request for 100 reads 200 and returns up to 100.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        var sourceSamplesNeeded = count * _channels;
        if (_sourceBuffer.Length < sourceSamplesNeeded)
        {
            _sourceBuffer = new float[sourceSamplesNeeded];
        }

        var samplesRead = _source.Read(_sourceBuffer, 0, sourceSamplesNeeded);
        // Integer division drops a trailing partial frame if the source returns a sample count
        // that is not a whole number of frames.
        var framesRead = samplesRead / _channels;

        for (var frame = 0; frame < framesRead; frame++)
        {
            var sum = 0f;
            var sourceOffset = frame * _channels;
            for (var channel = 0; channel < _channels; channel++)
            {
                sum += _sourceBuffer[sourceOffset + channel];
            }

            buffer[offset + frame] = sum / _channels;
        }

        return framesRead;
    }
}
