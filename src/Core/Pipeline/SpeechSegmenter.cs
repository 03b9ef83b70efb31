using IceWhisper.Core.Audio;
using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

/// <summary>
/// Collects the audio of a speech run and hands it out as one SpeechSegment once
/// utteranceEndSilenceMs of non-speech has followed it. The segment runs from the first speech
/// chunk's timestamp to the end of the last speech chunk.
/// </summary>
public sealed class SpeechSegmenter : ISpeechSegmenter
{
    private readonly int _utteranceEndSilenceMs;
    private readonly AudioBuffer _speech = new(16000);
    private DateTimeOffset? _startUtc;
    private DateTimeOffset _endUtc;
    private double _silenceMs;

    public SpeechSegmenter(int utteranceEndSilenceMs)
    {
        _utteranceEndSilenceMs = utteranceEndSilenceMs;
    }

    public SpeechSegment? Process(AudioChunk chunk, bool isSpeechActive)
    {
        var chunkMs = chunk.Samples.Length * 1000d / chunk.SampleRateHz;
        if (isSpeechActive)
        {
            _startUtc ??= chunk.TimestampUtc;
            _endUtc = chunk.TimestampUtc.AddMilliseconds(chunkMs);
            _speech.Append(chunk.Samples);
            _silenceMs = 0;
            return null;
        }

        if (_startUtc is null)
        {
            return null;
        }

        _silenceMs += chunkMs;
        return _silenceMs >= _utteranceEndSilenceMs ? Flush(chunk.SampleRateHz) : null;
    }

    public SpeechSegment? Flush(double sampleRateHz = 16000)
    {
        if (_startUtc is null)
        {
            return null;
        }

        var segment = new SpeechSegment(_speech.Drain(), sampleRateHz, _startUtc.Value, _endUtc);
        Reset();
        return segment;
    }

    public void Reset()
    {
        _speech.Reset();
        _startUtc = null;
        _silenceMs = 0;
    }
}
