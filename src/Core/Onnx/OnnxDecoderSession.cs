/*
 * Runs one step of a transducer-style decoder model through ONNX Runtime for models whose input
 * and output names differ. The constructor opens the session and resolves each input role
 * (encoder, target token, optional target length, optional index, two recurrent states) once, by
 * name aliases and then type and shape checks. Each RunDecoderStep call validates the encoder
 * output and both state buffers, wraps them as tensors, runs the model and finds the outputs by
 * name for that call. It returns either a predicted token with its duration or a logits vector,
 * along with new states that the caller passes into the next step.
 */
using IceWhisper.Core.Asr;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace IceWhisper.Core.Onnx;

/// <summary>
/// Input names are fixed for the session's lifetime once the constructor finishes, while output
/// tensors are located again on every step from whatever names the model returns.
/// </summary>
public sealed class OnnxDecoderSession : ITdtDecoderBackend, IDisposable
{
    /// <summary>
    /// Each state buffer is one flat array of 2 * 1 * 640 = 1280 floats, reshaped to [2, 1, 640]
    /// before it is passed to the model.
    /// </summary>
    public const int StateSize = 1280;
    /// <summary>
    /// Required size of the encoder feature axis; step inputs with any other bin count are
    /// rejected. During name resolution it also serves as a shape hint for spotting the encoder
    /// input.
    /// </summary>
    private const int ExpectedEncoderBins = 1024;
    private readonly InferenceSession _session;
    private readonly string _modelPath;
    /// <summary>
    /// Kept so each step can choose int32 or int64 element types and can read the declared shape of
    /// the index input.
    /// </summary>
    private readonly IReadOnlyDictionary<string, NodeMetadata> _inputMetadata;
    private readonly string _encoderInputName;
    private readonly string _targetInputName;
    /// <summary>
    /// Null when no input matches the length aliases or a unique length-named integer input, in
    /// which case no length tensor is sent.
    /// </summary>
    private readonly string? _targetLengthInputName;
    /// <summary>
    /// Null when not found, or when it resolved to the same name as the target or length input.
    /// </summary>
    private readonly string? _indexInputName;
    private readonly string _state1InputName;
    private readonly string _state2InputName;

    public OnnxDecoderSession(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath)) { throw new ArgumentException("Model path must not be empty.", nameof(modelPath)); }
        _modelPath = modelPath;
        // Any failure, including an unresolvable input name, disposes a session that was already
        // created and is rethrown wrapped in OnnxRuntimeException. The session options are
        // disposed at the end of the try block, after the session has been built.
        try
        {
            using var options = CreateSessionOptions();
            _session = new InferenceSession(modelPath, options);
            _inputMetadata = _session.InputMetadata;
            var resolved = ResolveInputBindings(_inputMetadata);
            _encoderInputName = resolved.encoderInput;
            _targetInputName = resolved.targetInput;
            _targetLengthInputName = resolved.targetLengthInput;
            _indexInputName = resolved.indexInput;
            _state1InputName = resolved.state1Input;
            _state2InputName = resolved.state2Input;
        }
        catch (Exception ex) { _session?.Dispose(); throw new OnnxRuntimeException($"Failed to create decoder ONNX session from '{modelPath}'.", ex); }
    }

    /// <summary>
    /// Validates every argument before building tensors, so shape errors surface as exceptions
    /// rather than inside the runtime. When the model emits an integer token output, the result
    /// carries that token and its duration plus a one-element dummy logits array with vocab 1.
    /// Otherwise it carries the full logits and a null token and duration.
    /// </summary>
    public DecoderStepOutput RunDecoderStep(EncoderOutput? encoderOutput, int targetToken, float[]? state1, float[]? state2, int timeIndex = 0)
    {
        if (encoderOutput == null) { throw new ArgumentNullException(nameof(encoderOutput)); }
        if (state1 is null) { throw new ArgumentNullException(nameof(state1)); }
        if (state2 is null) { throw new ArgumentNullException(nameof(state2)); }
        if (encoderOutput.EncodedFrames <= 0) { throw new OnnxRuntimeException("Encoded frame count must be > 0."); }
        if (encoderOutput.EncodedBins != ExpectedEncoderBins) { throw new OnnxRuntimeException($"Unexpected encoded bin count: {encoderOutput.EncodedBins}."); }
        // For example, 50 frames need exactly 50 * 1024 = 51200 values.
        var expectedEncodedValues = encoderOutput.EncodedFrames * encoderOutput.EncodedBins;
        if (encoderOutput.Values.Length != expectedEncodedValues)
        {
            throw new OnnxRuntimeException($"Encoder output length mismatch: got {encoderOutput.Values.Length}, expected {expectedEncodedValues}.");
        }
        if (state1.Length != StateSize || state2.Length != StateSize)
        {
            throw new OnnxRuntimeException($"Decoder state length mismatch: state1={state1.Length}, state2={state2.Length}, expected {StateSize}.");
        }
        // AsMemory wraps the caller's array without copying it. With the row-major shape [1, bins,
        // frames], all frames of bin 0 come first, then bin 1, and so on.
        var encoderTensor = new DenseTensor<float>(encoderOutput.Values.AsMemory(), new[] { 1, encoderOutput.EncodedBins, encoderOutput.EncodedFrames });
        var state1Tensor = new DenseTensor<float>(state1.AsMemory(), new[] { 2, 1, 640 });
        var state2Tensor = new DenseTensor<float>(state2.AsMemory(), new[] { 2, 1, 640 });
        // Negative time indices are clamped to 0 and only feed the optional index input.
        var safeTimeIndex = Math.Max(0, timeIndex);
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_encoderInputName, encoderTensor),
            CreateIntegerInput(_targetInputName, targetToken, new[] { 1, 1 }),
            NamedOnnxValue.CreateFromTensor(_state1InputName, state1Tensor),
            NamedOnnxValue.CreateFromTensor(_state2InputName, state2Tensor),
        };

        if (!string.IsNullOrWhiteSpace(_targetLengthInputName))
        {
            // The length is always 1 because each step feeds exactly one target token.
            inputs.Add(CreateIntegerInput(_targetLengthInputName, 1, new[] { 1 }));
        }

        // Repeats the collision check from ResolveInputBindings so the same input name is never
        // added twice.
        if (!string.IsNullOrWhiteSpace(_indexInputName)
            && !string.Equals(_indexInputName, _targetInputName, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(_indexInputName, _targetLengthInputName, StringComparison.OrdinalIgnoreCase))
        {
            var indexMetadata = _inputMetadata[_indexInputName];
            // Symbolic dimensions become 1, and a scalar declaration becomes [1]. For example, a
            // declared shape [2, -1] gives [2, 1], so two copies of the index are written.
            var indexShape = BuildCompatibleShape(indexMetadata.Dimensions, 1, true);
            var count = Product(indexShape);
            if (indexMetadata.ElementDataType == TensorElementType.Int64)
            {
                inputs.Add(NamedOnnxValue.CreateFromTensor(_indexInputName, new DenseTensor<long>(Enumerable.Repeat((long)safeTimeIndex, count).ToArray(), indexShape)));
            }
            else
            {
                inputs.Add(NamedOnnxValue.CreateFromTensor(_indexInputName, new DenseTensor<int>(Enumerable.Repeat(safeTimeIndex, count).ToArray(), indexShape)));
            }
        }
        try
        {
            // The outputs are disposed when this block exits, which is why every returned tensor
            // is copied with ToArray first.
            using var outputs = _session.Run(inputs);
            var states = ResolveStateOutputTensors(outputs);
            var predictedToken = TryResolvePredictedToken(outputs);
            // The presence of a token output decides which of the two result forms is built.
            if (predictedToken.HasValue)
            {
                var predictedDuration = ResolvePredictedDuration(outputs);
                return new DecoderStepOutput(
                    new float[1],
                    1,
                    states.state1.ToArray(),
                    states.state2.ToArray(),
                    predictedToken,
                    predictedDuration);
            }

            // The fallback predicate excludes tensors of length 1280 and requires a last dimension
            // of at least 256, so a state output is not taken for logits.
            var logits = ResolveFloatOutputTensor(
                outputs,
                ["outputs", "logits", "output"],
                "logits",
                tensor => tensor.Length != StateSize
                          && tensor.Dimensions.Length >= 1 && tensor.Dimensions[^1] >= 256);
            var dims = logits.Dimensions;
            // The vocab size is the last dimension; for example, logits shaped [1, 1, 1, 1030]
            // give vocab 1030 and 1030 floats.
            var vocab = dims.Length > 0 ? dims[^1] : 0;
            if (vocab <= 0) { throw new OnnxRuntimeException("Decoder output did not include a valid vocab dimension."); }
            return new DecoderStepOutput(logits.ToArray(), vocab, states.state1.ToArray(), states.state2.ToArray(), null, null);
        }
        catch (Exception ex) when (ex is not OnnxRuntimeException)
        {
            // OnnxRuntimeException thrown by the resolution helpers passes through unchanged.
            // Other failures, such as runtime shape or type errors, are wrapped together with the
            // resolved and declared inputs to show which binding went wrong.
            throw new OnnxRuntimeException(
                $"Decoder inference failed. model='{_modelPath}'. resolved_inputs={DescribeResolvedInputs()}. declared_inputs={DescribeDeclaredInputs()}",
                ex);
        }
    }

    public void Dispose() => _session.Dispose();

    /// <summary>
    /// Wraps one value in the element type the model declares for the input, int64 or int32.
    /// </summary>
    private NamedOnnxValue CreateIntegerInput(string name, int value, int[] shape)
        => _inputMetadata[name].ElementDataType == TensorElementType.Int64
            ? NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>(new[] { (long)value }, shape))
            : NamedOnnxValue.CreateFromTensor(name, new DenseTensor<int>(new[] { value }, shape));

    /// <summary>
    /// All graph optimizations plus the CPU memory arena and memory pattern reuse are enabled for
    /// every session.
    /// </summary>
    private static SessionOptions CreateSessionOptions() => new()
    {
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        EnableCpuMemArena = true,
        EnableMemoryPattern = true,
    };

    /// <summary>
    /// Resolves roles in a fixed order: encoder and target are required, length and index are
    /// optional, and the two states come last. An index that collides with the target or length
    /// name is dropped.
    /// </summary>
    private static (string encoderInput, string targetInput, string? targetLengthInput, string? indexInput, string state1Input, string state2Input) ResolveInputBindings(
        IReadOnlyDictionary<string, NodeMetadata> inputMetadata)
    {
        // Fallback case: a float input whose name contains "encoder" or that declares a dimension
        // of 1024.
        var encoderInput = ResolveRequiredInputName(inputMetadata, ["encoder_outputs", "encoder_output", "encoder"], "encoder", static (name, meta) =>
            IsFloatTensor(meta)
            && (ContainsIgnoreCase(name, "encoder") || meta.Dimensions.Contains(ExpectedEncoderBins)));
        // Names containing "length" are excluded so that a length input is not taken as the
        // target.
        var targetInput = ResolveRequiredInputName(inputMetadata, ["targets", "target", "input_targets", "tokens", "token_ids", "input_ids", "decoder_input_ids"], "target token", static (name, meta) =>
            IsIntegerTensor(meta) && !ContainsIgnoreCase(name, "length"));
        var targetLengthInput = ResolveOptionalInputName(inputMetadata, ["prednet_lengths_orig", "prednet_lengths", "target_lengths", "target_length", "lengths", "length"], static (name, meta) =>
            IsIntegerTensor(meta) && ContainsIgnoreCase(name, "length"));
        var indexInput = ResolveOptionalInputName(inputMetadata, ["index", "indices", "token_index", "decoder_index"], static (name, meta) =>
            IsIntegerTensor(meta) && ContainsIgnoreCase(name, "index"));

        if (!string.IsNullOrWhiteSpace(indexInput))
        {
            if (string.Equals(indexInput, targetInput, StringComparison.OrdinalIgnoreCase)
                || string.Equals(indexInput, targetLengthInput, StringComparison.OrdinalIgnoreCase))
            {
                indexInput = null;
            }
        }

        // Float inputs whose names contain "state", sorted case-insensitively; at least two are
        // required even when both states resolve by alias.
        var stateInputs = inputMetadata
            .Where(kvp => IsFloatTensor(kvp.Value) && ContainsIgnoreCase(kvp.Key, "state"))
            .Select(kvp => kvp.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (stateInputs.Count < 2)
        {
            throw new OnnxRuntimeException($"Unable to resolve decoder state input names. Available inputs: {string.Join(", ", inputMetadata.Keys)}");
        }

        // The always-false predicate limits the match to aliases (exact, then substring); failing
        // that, the first sorted candidate is used.
        var state1Input = ResolveOptionalInputName(inputMetadata, ["input_states_1", "input_state_1", "state_1", "state1"], static (_, _) => false)
            ?? stateInputs[0];
        var state2Input = ResolveOptionalInputName(inputMetadata, ["input_states_2", "input_state_2", "state_2", "state2"], static (_, _) => false);
        // For example, with inputs "c_state" and "h_state" and no alias match, state1 becomes
        // "c_state" and state2 becomes "h_state".
        if (string.IsNullOrWhiteSpace(state2Input) || string.Equals(state1Input, state2Input, StringComparison.OrdinalIgnoreCase))
        {
            state2Input = stateInputs.FirstOrDefault(name => !string.Equals(name, state1Input, StringComparison.OrdinalIgnoreCase));
        }
        if (string.IsNullOrWhiteSpace(state2Input))
        {
            throw new OnnxRuntimeException($"Unable to resolve second decoder state input name. Available inputs: {string.Join(", ", inputMetadata.Keys)}");
        }

        return (encoderInput, targetInput, targetLengthInput, indexInput, state1Input, state2Input);
    }

    /// <summary>
    /// Same search as ResolveOptionalInputName, but a miss throws with the list of available input
    /// names.
    /// </summary>
    private static string ResolveRequiredInputName(
        IReadOnlyDictionary<string, NodeMetadata> inputMetadata,
        IReadOnlyList<string> aliases,
        string role,
        Func<string, NodeMetadata, bool> fallbackPredicate)
    {
        var resolved = ResolveOptionalInputName(inputMetadata, aliases, fallbackPredicate);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            return resolved;
        }

        throw new OnnxRuntimeException($"Unable to resolve decoder {role} input name. Available inputs: {string.Join(", ", inputMetadata.Keys)}");
    }

    /// <summary>
    /// Searches in three passes: case-insensitive exact match in alias order, then substring match
    /// in alias order, then the predicate. Alias order sets priority, so an exact match on a later
    /// alias beats a substring match on an earlier one. The predicate only decides when exactly one
    /// input satisfies it; zero or several give null.
    /// </summary>
    private static string? ResolveOptionalInputName(
        IReadOnlyDictionary<string, NodeMetadata> inputMetadata,
        IReadOnlyList<string> aliases,
        Func<string, NodeMetadata, bool> fallbackPredicate)
    {
        var names = inputMetadata.Keys.ToList();
        foreach (var alias in aliases)
        {
            var exact = names.FirstOrDefault(name => string.Equals(name, alias, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }
        }

        foreach (var alias in aliases)
        {
            // For example, an input named "decoder_targets" matches no target alias exactly but
            // contains "targets", so it is picked here.
            var partial = names.FirstOrDefault(name => ContainsIgnoreCase(name, alias));
            if (!string.IsNullOrWhiteSpace(partial))
            {
                return partial;
            }
        }

        var fallbackCandidates = inputMetadata
            .Where(kvp => fallbackPredicate(kvp.Key, kvp.Value))
            .Select(kvp => kvp.Key)
            .ToList();

        return fallbackCandidates.Count == 1 ? fallbackCandidates[0] : null;
    }

    /// <summary>
    /// Named aliases win; a missing state falls back to the 1280-length, state-named outputs in
    /// case-insensitive name order, with the first as state1 and the second as state2. Throws if
    /// either state is still missing.
    /// </summary>
    private static (Tensor<float> state1, Tensor<float> state2) ResolveStateOutputTensors(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs)
    {
        var candidates = outputs
            .Where(output => output.Value is Tensor<float> tensor && tensor.Length == StateSize
                             && ContainsIgnoreCase(output.Name, "state"))
            .OrderBy(output => output.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Alias matches here do not check the 1280 length; only the fallback candidates do.
        var state1 = TryResolveFloatOutputTensor(outputs, ["output_states_1", "output_state_1", "state_1", "state1"]);
        var state2 = TryResolveFloatOutputTensor(outputs, ["output_states_2", "output_state_2", "state_2", "state2"]);
        if (state1 == null && candidates.Count > 0)
        {
            state1 = candidates[0].AsTensor<float>();
        }
        if (state2 == null && candidates.Count > 1)
        {
            state2 = candidates[1].AsTensor<float>();
        }
        if (state1 == null || state2 == null)
        {
            throw new OnnxRuntimeException($"Unable to resolve decoder state outputs. Available outputs: {string.Join(", ", outputs.Select(output => output.Name))}");
        }
        return (state1, state2);
    }

    /// <summary>
    /// Uses the same exact-then-substring alias passes as the input search, but skips any
    /// state-named output even when it matches an alias. If nothing matches by name, the first
    /// float output that passes the predicate, in output order, is returned; otherwise it throws.
    /// </summary>
    private static Tensor<float> ResolveFloatOutputTensor(
        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs,
        IReadOnlyList<string> aliases,
        string role,
        Func<Tensor<float>, bool> fallbackPredicate)
    {
        foreach (var alias in aliases)
        {
            var exact = outputs.FirstOrDefault(output =>
                string.Equals(output.Name, alias, StringComparison.OrdinalIgnoreCase)
                && output.Value is Tensor<float>);
            if (exact != null && !IsStateNamedOutput(exact.Name))
            {
                return exact.AsTensor<float>();
            }
        }

        foreach (var alias in aliases)
        {
            var partial = outputs.FirstOrDefault(output =>
                ContainsIgnoreCase(output.Name, alias)
                && output.Value is Tensor<float>);
            if (partial != null && !IsStateNamedOutput(partial.Name))
            {
                return partial.AsTensor<float>();
            }
        }

        var selected = outputs
            .Where(output => output.Value is Tensor<float>)
            .Select(output => output.AsTensor<float>())
            .FirstOrDefault(fallbackPredicate);
        if (selected != null)
        {
            return selected;
        }

        throw new OnnxRuntimeException($"Unable to resolve decoder {role} output tensor. Available outputs: {string.Join(", ", outputs.Select(output => output.Name))}");
    }

    /// <summary>
    /// Name-only search with no state filter and no fallback; returns null instead of throwing.
    /// </summary>
    private static Tensor<float>? TryResolveFloatOutputTensor(
        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs,
        IReadOnlyList<string> aliases)
    {
        foreach (var alias in aliases)
        {
            var exact = outputs.FirstOrDefault(output =>
                string.Equals(output.Name, alias, StringComparison.OrdinalIgnoreCase)
                && output.Value is Tensor<float>);
            if (exact != null)
            {
                return exact.AsTensor<float>();
            }
        }

        foreach (var alias in aliases)
        {
            var partial = outputs.FirstOrDefault(output =>
                ContainsIgnoreCase(output.Name, alias)
                && output.Value is Tensor<float>);
            if (partial != null)
            {
                return partial.AsTensor<float>();
            }
        }

        return null;
    }

    /// <summary>
    /// A matching output that is not an int32 or int64 tensor, or is empty, reads as null and the
    /// search continues. A null result sends the caller down the logits path.
    /// </summary>
    private static int? TryResolvePredictedToken(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs)
    {
        foreach (var alias in new[] { "decoder_tokens", "tokens", "token_ids", "ids" })
        {
            var exact = TryReadFirstIntegerValue(outputs.FirstOrDefault(output => string.Equals(output.Name, alias, StringComparison.OrdinalIgnoreCase)));
            if (exact.HasValue)
            {
                return exact;
            }
        }

        foreach (var alias in new[] { "decoder_tokens", "tokens", "token_ids", "ids" })
        {
            var partial = TryReadFirstIntegerValue(outputs.FirstOrDefault(output => ContainsIgnoreCase(output.Name, alias)));
            if (partial.HasValue)
            {
                return partial;
            }
        }

        return null;
    }

    /// <summary>
    /// Only positive values count, so a zero or negative length output is skipped. The default is 1
    /// when nothing usable is found.
    /// </summary>
    private static int ResolvePredictedDuration(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs)
    {
        foreach (var alias in new[] { "prednet_lengths", "lengths", "length" })
        {
            var exact = TryReadFirstIntegerValue(outputs.FirstOrDefault(output => string.Equals(output.Name, alias, StringComparison.OrdinalIgnoreCase)));
            if (exact.HasValue && exact.Value > 0)
            {
                return exact.Value;
            }
        }

        foreach (var alias in new[] { "prednet_lengths", "lengths", "length" })
        {
            var partial = TryReadFirstIntegerValue(outputs.FirstOrDefault(output => ContainsIgnoreCase(output.Name, alias)));
            if (partial.HasValue && partial.Value > 0)
            {
                return partial.Value;
            }
        }

        return 1;
    }

    /// <summary>
    /// Reads only element 0. An int64 value outside the int range, or any other element type, gives
    /// null.
    /// </summary>
    private static int? TryReadFirstIntegerValue(DisposableNamedOnnxValue? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value.Value is Tensor<int> intTensor && intTensor.Length > 0)
        {
            return intTensor.GetValue(0);
        }

        if (value.Value is Tensor<long> longTensor && longTensor.Length > 0)
        {
            var longValue = longTensor.GetValue(0);
            if (longValue >= int.MinValue && longValue <= int.MaxValue)
            {
                return (int)longValue;
            }
        }

        return null;
    }

    private static bool IsFloatTensor(NodeMetadata metadata) => metadata.ElementDataType == TensorElementType.Float;

    private static bool IsIntegerTensor(NodeMetadata metadata)
        => metadata.ElementDataType == TensorElementType.Int32 || metadata.ElementDataType == TensorElementType.Int64;

    private static bool ContainsIgnoreCase(string value, string fragment) => value.Contains(fragment, StringComparison.OrdinalIgnoreCase);

    private static bool IsStateNamedOutput(string outputName) => ContainsIgnoreCase(outputName, "state");

    /// <summary>
    /// Diagnostic text for the wrapped inference error; absent optional inputs print as "none".
    /// </summary>
    private string DescribeResolvedInputs()
        => $"encoder={_encoderInputName}, target={_targetInputName}, targetLength={_targetLengthInputName ?? "none"}, index={_indexInputName ?? "none"}, state1={_state1InputName}, state2={_state2InputName}";

    private string DescribeDeclaredInputs()
        => string.Join(", ", _inputMetadata.Select(kvp =>
        {
            // Null dimensions print as "scalar", so an entry looks like "targets:Int32[1x1]".
            var dims = kvp.Value.Dimensions?.ToArray() ?? Array.Empty<int>();
            var shape = dims.Length == 0
                ? "scalar"
                : string.Join("x", dims.Select(value => value.ToString()));
            return $"{kvp.Key}:{kvp.Value.ElementDataType}[{shape}]";
        }));

    /// <summary>
    /// Turns declared dimensions, where non-positive values mean symbolic sizes, into a concrete
    /// shape. Non-positive entries become 1, and shorter shapes are padded with 1s up to
    /// defaultRank. For example, [-1] with defaultRank 2 gives [1, 1].
    /// </summary>
    private static int[] BuildCompatibleShape(IReadOnlyList<int> rawDims, int defaultRank, bool forceRankAtLeastOne = false)
    {
        if (rawDims.Count == 0)
        {
            return forceRankAtLeastOne ? new[] { 1 } : Array.Empty<int>();
        }

        var positiveDims = rawDims.Select(d => d > 0 ? d : 1).ToArray();
        if (forceRankAtLeastOne && positiveDims.Length == 0)
        {
            return new[] { 1 };
        }

        if (positiveDims.Length >= defaultRank)
        {
            return positiveDims;
        }

        var shape = new int[defaultRank];
        for (var i = 0; i < defaultRank; i++)
        {
            shape[i] = i < positiveDims.Length ? positiveDims[i] : 1;
        }

        return shape;
    }

    /// <summary>
    /// Element count for a shape; entries below 1 count as 1, and an empty shape counts as one
    /// element, like a scalar.
    /// </summary>
    private static int Product(IReadOnlyList<int> dims)
    {
        if (dims.Count == 0)
        {
            return 1;
        }

        var result = 1;
        foreach (var d in dims)
        {
            result *= Math.Max(1, d);
        }

        return result;
    }
}
