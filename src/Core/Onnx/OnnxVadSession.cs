/*
 * Runs a voice-activity ONNX model one 512-sample chunk at a time and returns a speech probability
 * clamped to [0, 1]. The session carries recurrent state and the last 64 input samples between
 * calls. Consecutive chunks of one stream must therefore go through the same instance in order,
 * and Reset clears both before a new stream starts. One lock guards inference, Reset and Dispose
 * because these buffers are shared. The sample-rate input is built once from the model's declared
 * shape.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace IceWhisper.Core.Onnx;

public sealed class OnnxVadSession : IDisposable
{
    private const int ChunkSize = 512;
    private const int ContextSize = 64;
    private const int StateSize = 256;
    private const long SampleRate = 16_000;

    private readonly InferenceSession _session;
    private readonly object _sessionLock = new();
    /// <summary>
    /// Holds the recurrent state fed back on each call: 256 floats, matching the 2 x 1 x 128 state
    /// shape.
    /// </summary>
    private readonly float[] _state = new float[StateSize];
    private readonly float[] _context = new float[ContextSize];
    /// <summary>
    /// Reused input buffer holding 64 context samples followed by the 512 new ones, 576 in total.
    /// </summary>
    private readonly float[] _inputWithContext = new float[ContextSize + ChunkSize];
    private readonly int[] _inputShape = [1, ContextSize + ChunkSize];
    private readonly int[] _stateShape = [2, 1, 128];
    private readonly int[] _sampleRateShape;
    private readonly DenseTensor<long> _sampleRateTensor;

    public OnnxVadSession(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            throw new ArgumentException("Model path must not be empty.", nameof(modelPath));
        }

        try
        {
            using var options = CreateSessionOptions();
            _session = new InferenceSession(modelPath, options);
        }
        catch (Exception ex)
        {
            throw new OnnxRuntimeException($"Failed to create VAD ONNX session from '{modelPath}'.", ex);
        }

        // Must run after the session exists, because the shape is read from its input metadata.
        _sampleRateShape = ResolveSampleRateShape();
        _sampleRateTensor = BuildSampleRateTensor(_sampleRateShape);
    }

    public void Reset()
    {
        lock (_sessionLock)
        {
            Array.Clear(_state);
            Array.Clear(_context);
        }
    }

    public float SpeechProbability(float[] chunk)
    {
        lock (_sessionLock)
        {
        if (chunk is null)
        {
            throw new ArgumentNullException(nameof(chunk));
        }

        if (chunk.Length != ChunkSize)
        {
            throw new OnnxRuntimeException($"Silero VAD expects exactly {ChunkSize} samples at 16kHz per call.");
        }

        // Prepends the tail of the previous chunk (zeros after construction or Reset) so the model
        // sees continuous audio across chunk boundaries.
        Array.Copy(_context, _inputWithContext, ContextSize);
        Array.Copy(chunk, 0, _inputWithContext, ContextSize, ChunkSize);

        var inputTensor = new DenseTensor<float>(_inputWithContext.AsMemory(), _inputShape);
        var previousState = new DenseTensor<float>(_state.AsMemory(), _stateShape);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", inputTensor),
            NamedOnnxValue.CreateFromTensor("state", previousState),
            NamedOnnxValue.CreateFromTensor("sr", _sampleRateTensor)
        };

        try
        {
            using var outputs = _session.Run(inputs, new[] { "output", "stateN" });
            var outputTensor = outputs.Single(output => output.Name == "output").AsTensor<float>();
            var nextStateTensor = outputs.Single(output => output.Name == "stateN").AsTensor<float>();

            // Copies at most 256 values of the new state into the persistent array. The dense path
            // reads the buffer directly instead of building an intermediate array.
            if (nextStateTensor is DenseTensor<float> denseNextState)
            {
                var nextStateBuffer = denseNextState.Buffer.Span;
                var length = Math.Min(nextStateBuffer.Length, _state.Length);
                nextStateBuffer[..length].CopyTo(_state);
            }
            else
            {
                var nextState = nextStateTensor.ToArray();
                Array.Copy(nextState, _state, Math.Min(nextState.Length, _state.Length));
            }

            // Saves positions 512 to 575 of the combined input, the last 64 samples of this chunk,
            // as context for the next call.
            Array.Copy(_inputWithContext, ChunkSize, _context, 0, ContextSize);

            float probability;
            if (outputTensor is DenseTensor<float> denseOutput && denseOutput.Buffer.Length > 0)
            {
                probability = denseOutput.Buffer.Span[0];
            }
            else
            {
                // An empty output yields 0 here.
                probability = outputTensor.ToArray().FirstOrDefault();
            }

            return Math.Clamp(probability, 0f, 1f);
        }
        catch (Exception ex)
        {
            throw new OnnxRuntimeException("VAD inference failed.", ex);
        }
        }
    }

    public void Dispose()
    {
        // Taking the lock keeps disposal from racing an inference in progress.
        lock (_sessionLock)
        {
            _session.Dispose();
        }
    }

    private static DenseTensor<long> BuildSampleRateTensor(int[] sampleRateShape)
    {
        if (sampleRateShape.Length == 0)
        {
            return new DenseTensor<long>(new[] { SampleRate }, Array.Empty<int>());
        }

        // Uses the product of the dimensions, so shape [1] gives one element holding 16000.
        var elementCount = sampleRateShape.Aggregate(1, (count, dim) => count * dim);
        var values = Enumerable.Repeat(SampleRate, elementCount).ToArray();
        return new DenseTensor<long>(values, sampleRateShape);
    }

    private int[] ResolveSampleRateShape()
    {
        if (!_session.InputMetadata.TryGetValue("sr", out var metadata))
        {
            // Uses a one-element shape when the model declares no sr metadata.
            return [1];
        }

        var dimensions = metadata.Dimensions;
        if (dimensions is null || dimensions.Length == 0)
        {
            return Array.Empty<int>();
        }

        // Turns dynamic or unknown dimensions (zero or negative) into 1, so [-1] resolves to [1].
        return dimensions.Select(dim => dim > 0 ? dim : 1).ToArray();
    }

    private static SessionOptions CreateSessionOptions() =>
        new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            EnableCpuMemArena = true,
            EnableMemoryPattern = true
        };
}
