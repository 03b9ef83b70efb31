using IceWhisper.Core.Onnx;

namespace IceWhisper.Core.Vad;

/// <summary>
/// Silero VAD scores through OnnxVadSession: one speech probability per 512-sample chunk at 16 kHz,
/// with the model's state carried from chunk to chunk until Reset.
/// </summary>
public sealed class OnnxVadScorer : IVadScoring, IDisposable
{
    private readonly OnnxVadSession _session;

    public OnnxVadScorer(string vadModelPath)
    {
        _session = new OnnxVadSession(vadModelPath);
    }

    public float SpeechProbability(float[] chunk) => _session.SpeechProbability(chunk);

    public void Reset() => _session.Reset();

    public void Dispose() => _session.Dispose();
}
