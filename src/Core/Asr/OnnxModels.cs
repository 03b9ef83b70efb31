/*
 * Records holding encoder output and one decoder step's logits, two state buffers and optional
 * direct predictions.
 */
namespace IceWhisper.Core.Asr;

public sealed record EncoderOutput(
    float[] Values,
    int EncodedFrames,
    int EncodedBins = 1024);

public sealed record DecoderStepOutput(
    float[] Logits,
    int VocabSize,
    float[] State1,
    float[] State2,
    int? PredictedToken = null,
    int? PredictedDuration = null);
