using IceWhisper.Core.Pipeline;

namespace IceWhisper.Core.Vad;

/// <summary>
/// Turns one speech score per chunk into speech / no speech. A score at or above the threshold
/// starts (or continues) speech; low scores after speech are still reported as speech
/// (SpeechEnding) until silenceWindowMs of consecutive low-score audio has passed. A speech session,
/// once started, is also held over for at least sessionHoldoverChunks chunks (one per Process call),
/// so a short word or blip still hands the transcriber and segmenter that much audio.
/// </summary>
public sealed class VadProcessor : IVadProcessor
{
    private const double SampleRateHz = 16000;
    private readonly IVadScoring _scorer;
    private readonly float _threshold;
    private readonly int _silenceWindowMs;
    private readonly int _sessionHoldoverChunks;
    private VadStateKind _state;
    private double _silenceMs;
    private int _sessionChunks;

    public VadProcessor(IVadScoring scorer, float threshold, int silenceWindowMs, int sessionHoldoverChunks)
    {
        _scorer = scorer ?? throw new ArgumentNullException(nameof(scorer));
        _threshold = threshold;
        _silenceWindowMs = silenceWindowMs;
        _sessionHoldoverChunks = sessionHoldoverChunks;
    }

    public bool Process(float[] chunk)
    {
        if (_scorer.SpeechProbability(chunk) >= _threshold)
        {
            if (_state == VadStateKind.Silence)
            {
                _sessionChunks = 0;
            }

            _state = VadStateKind.Speech;
            _silenceMs = 0;
        }
        else if (_state != VadStateKind.Silence)
        {
            _silenceMs += chunk.Length * 1000d / SampleRateHz;
            _state = _silenceMs >= _silenceWindowMs && _sessionChunks >= _sessionHoldoverChunks
                ? VadStateKind.Silence
                : VadStateKind.SpeechEnding;
        }

        if (_state == VadStateKind.Silence)
        {
            return false;
        }

        _sessionChunks++;
        return true;
    }

    public void Reset()
    {
        _state = VadStateKind.Silence;
        _silenceMs = 0;
        _sessionChunks = 0;
        _scorer.Reset();
    }
}
