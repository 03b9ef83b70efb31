namespace IceWhisper.Core.Vad;

/// <summary>
/// Produces raw voice-probability scores for a given audio frame.
/// </summary>
public interface IVadScoring
{
    float SpeechProbability(float[] chunk);

    void Reset();
}
