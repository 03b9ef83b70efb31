namespace IceWhisper.Core.Asr;

/// <summary>
/// Abstraction over the TDT RNN-T decoder ONNX session so that the decoder logic
/// can be tested without requiring a loaded ONNX model.
/// </summary>
public interface ITdtDecoderBackend
{
    /// <summary>
    /// Runs one decoder step for targetToken; timeIndex is 0 unless the caller passes one.
    /// </summary>
    DecoderStepOutput RunDecoderStep(
        EncoderOutput encoderOutput,
        int targetToken,
        float[] state1,
        float[] state2,
        int timeIndex = 0);
}

public static class DecoderConstants
{
    public const int StateSize = 1280;
}
