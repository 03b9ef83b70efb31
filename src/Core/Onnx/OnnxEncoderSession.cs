/*
 * Wraps an ONNX Runtime session for a speech encoder. RunEncoder checks that a feature tensor has
 * 128 bins, a positive frame count and a matching value count, then feeds it as a batch of one and
 * copies the encoded output out. Any failure in loading or inference is rethrown as
 * OnnxRuntimeException with the cause attached.
 */
using IceWhisper.Core.Asr;
using IceWhisper.Core.Audio;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace IceWhisper.Core.Onnx;

public sealed class OnnxEncoderSession : IDisposable
{
    private const int ExpectedFeatureBins = 128;
    private readonly InferenceSession _session;

    public OnnxEncoderSession(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            throw new ArgumentException("Model path must not be empty.", nameof(modelPath));
        }

        try
        {
            // The options are needed only while the session is built, so they are disposed right
            // after.
            using var options = CreateSessionOptions();
            _session = new InferenceSession(modelPath, options);
        }
        catch (Exception ex)
        {
            throw new OnnxRuntimeException($"Failed to create encoder ONNX session from '{modelPath}'.", ex);
        }
    }

    public EncoderOutput RunEncoder(FeatureTensor features)
    {
        if (features is null)
        {
            throw new ArgumentNullException(nameof(features));
        }

        if (features.Frames <= 0)
        {
            throw new OnnxRuntimeException("Feature frame count must be > 0.");
        }

        if (features.Bins != ExpectedFeatureBins)
        {
            throw new OnnxRuntimeException($"Unexpected feature bin count: {features.Bins}.");
        }

        // Values are laid out as Bins rows of Frames values to match the [1, Bins, Frames] shape,
        // so 128 bins by 300 frames must hold exactly 38,400 floats.
        var expectedLength = features.Bins * features.Frames;
        if (features.Values.Length != expectedLength)
        {
            throw new OnnxRuntimeException($"Feature tensor length mismatch: got {features.Values.Length}, expected {expectedLength}.");
        }

        // AsMemory wraps the caller's array without copying, so the input tensor reads the feature
        // values in place.
        var audioSignal = new DenseTensor<float>(features.Values.AsMemory(), [1, features.Bins, features.Frames]);
        var length = new DenseTensor<long>(new[] { (long)features.Frames }, [1]);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("audio_signal", audioSignal),
            NamedOnnxValue.CreateFromTensor("length", length)
        };

        try
        {
            using var outputs = _session.Run(inputs, new[] { "outputs", "encoded_lengths" });
            var values = outputs.Single(output => output.Name == "outputs").AsTensor<float>();
            // The checked cast turns a length beyond int range into an exception, which the catch
            // below wraps.
            var encodedLength = checked((int)outputs.Single(output => output.Name == "encoded_lengths").AsTensor<long>()[0]);
            var dims = values.Dimensions;
            // Model width comes from the second output dimension and falls back to 1024 when the
            // output has rank one or less.
            var dModel = dims.Length > 1 ? dims[1] : 1024;
            // ToArray copies the data before the using block disposes the output buffers.
            return new EncoderOutput(values.ToArray(), encodedLength, dModel);
        }
        catch (Exception ex)
        {
            throw new OnnxRuntimeException("Encoder inference failed.", ex);
        }
    }

    public void Dispose() => _session.Dispose();

    private static SessionOptions CreateSessionOptions() =>
        new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            EnableCpuMemArena = true,
            EnableMemoryPattern = true
        };
}
