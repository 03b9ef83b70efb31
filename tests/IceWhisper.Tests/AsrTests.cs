/*
 * Tests the speech-recognition path against the small generated model set from TestModels, written
 * into a fresh temporary folder. A scripted decoder backend returns one-hot logit rows and records
 * each call's target, frame and received state, so the TDT decoding loop can be checked step by
 * step. The remaining tests cover feature-extractor edge symmetry, tokenizer joining, ONNX input
 * binding and shape checks, and a streaming run through ParakeetEngine that ends in a partial and
 * a final "hello".
 */
using Google.Protobuf;
using IceWhisper.Core.Asr;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Models;
using IceWhisper.Core.Onnx;
using IceWhisper.Core.Pipeline;
using Onnx;

namespace IceWhisper.Tests;

public sealed class AsrTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes its own models here, and
    /// Dispose removes them afterwards.
    /// </summary>
    private readonly TempDirectory _temp = new();

    public AsrTests() => TestModels.Write(_temp.Path);

    public void Dispose() => _temp.Dispose();

    private string Model(string name) => _temp.File(name);

    [Fact]
    public void TdtDecoderFollowsBlanksDurationsAndKeepsStateOnlyOnEmission()
    {
        // Vocabulary "<unk>", "▁a", "b": blank is 3; one logit row per call (per-frame decoding).
        var backend = new ScriptedBackend((3, 0), (1, 2), (2, 0), (3, 1), (1, 1));
        var text = new TdtDecoder(backend, new Tokenizer(["<unk>", "▁a", "b"])).Decode(new EncoderOutput(new float[5], 5, 1));

        // "▁a" opens a word, so the emitted tokens a, b, a join as "ab a".
        Assert.Equal("ab a", text);
        // (target, time, state seen): a zero-duration blank still advances; "b" with duration 0 stays
        // on frame 3; only emitting calls (2, 3 and 5) hand their state on.
        Assert.Equal([(3, 0, 0f), (3, 1, 0f), (1, 3, 2f), (2, 3, 3f), (2, 4, 3f)], backend.Calls);
    }

    [Fact]
    public void TdtDecoderKeepsStateOnABlankTheBackendPredicts()
    {
        // Predicts makes every step carry its token and duration beside a one-element logit row,
        // so the expected text can only come from that prediction.
        var backend = new ScriptedBackend((1, 1), (3, 1), (2, 1)) { Predicts = true };
        var text = new TdtDecoder(backend, new Tokenizer(["<unk>", "▁a", "b"])).Decode(new EncoderOutput(new float[3], 3, 1));

        // Call 1 emits "▁a" for one frame, call 2 predicts a blank, and call 3 emits "b", reaching
        // frame 3, the end.
        Assert.Equal("ab", text);
        // The predicted blank on frame 1 moves time on; the call after it sees the state of call 1.
        Assert.Equal([(3, 0, 0f), (1, 1, 1f), (1, 2, 1f)], backend.Calls);
    }

    [Fact]
    public void FeatureExtractorReflectsBothEdgesAlike()
    {
        // 1808 samples pad to 2320 = 400 + 12 * 160, so the reversed clip gives the 13 frames in
        // reverse order when each edge is reflected about its end sample.
        var random = new Random(1);
        // The fixed seed gives the same samples in [-0.5, 0.5) on every run.
        var audio = Enumerable.Range(0, 1808).Select(_ => random.NextSingle() - 0.5f).ToArray();
        var extractor = new AudioFeatureExtractor();
        var forward = extractor.ExtractFeatures(audio).Values;
        var backward = extractor.ExtractFeatures(audio.Reverse().ToArray()).Values;

        // Values come in runs of 13, one per frame, so value i is compared with the mirrored frame
        // of the same run; e.g. i = 14 (run 1, frame 1) pairs with backward index 13 + 12 - 1 =
        // 24.
        Assert.All(forward.Select((value, i) => (value, backward[i / 13 * 13 + 12 - i % 13])), pair => Assert.Equal(pair.Item1, pair.Item2, 0.001f));
    }

    [Fact]
    public void TokenizerJoinsWordPiecesAndDropsUnknownAndOutOfRangeIds()
    {
        var tokenizer = new Tokenizer(["<unk>", "▁hel", "lo", "▁world", "!", "▁"]);
        // "<unk>" (id 0) and ids 9 and -1 are dropped, and the leading space from "▁hel" is
        // trimmed.
        Assert.Equal("hello world!", tokenizer.Decode([1, 2, 0, 3, 4, 9, -1]));
        // A lone "▁" before "▁world" still yields a single space.
        Assert.Equal("hello world", tokenizer.Decode([1, 2, 5, 3]));
    }

    [Fact]
    public void OnnxSessionsBindTheModelsInputsByNameAndRejectWrongShapes()
    {
        using var decoder = new OnnxDecoderSession(Model("decoder_joint-parakeet-tdt-0.6b-v2.onnx"));
        var state1 = Enumerable.Repeat(0.5f, OnnxDecoderSession.StateSize).ToArray();
        var state2 = Enumerable.Repeat(0.25f, OnnxDecoderSession.StateSize).ToArray();
        // All-zero encoder frames add nothing, so each of the 2 output rows is the by_target row
        // for target 1, 10 columns wide: 20 logits, with column 2 at 100.
        var step = decoder.RunDecoderStep(new EncoderOutput(new float[1024 * 2], 2), targetToken: 1, state1, state2);

        Assert.Equal((10, 20), (step.VocabSize, step.Logits.Length));
        Assert.Equal(100f, step.Logits[2]); // the row for target "▁hel" favours "lo"
        // Both states pass through Identity nodes unchanged.
        Assert.Equal((0.5f, 0.25f), (step.State1.Distinct().Single(), step.State2.Distinct().Single()));

        using var encoder = new OnnxEncoderSession(Model("encoder-parakeet-tdt-0.6b-v2.onnx"));
        var encoded = encoder.RunEncoder(new FeatureTensor(new float[128 * 7], 128, 7));
        Assert.Equal((7, 1024), (encoded.EncodedFrames, encoded.EncodedBins));
        // 80 bins do not fit the 128-column projection in the encoder's MatMul.
        Assert.Throws<OnnxRuntimeException>(() => encoder.RunEncoder(new FeatureTensor(new float[80 * 7], 80, 7)));
        // The encoder file has none of the decoder's named inputs, and opening it as a decoder
        // throws.
        Assert.Throws<OnnxRuntimeException>(() => new OnnxDecoderSession(Model("encoder-parakeet-tdt-0.6b-v2.onnx")));
    }

    [Fact]
    public void OnnxDecoderSessionSendsTargetsAsTheModelDeclaresThem()
    {
        // The same decoder with int64 targets and target_length.
        var model = ModelProto.Parser.ParseFrom(File.ReadAllBytes(Model("decoder_joint-parakeet-tdt-0.6b-v2.onnx")));
        foreach (var input in model.Graph.Input.Where(input => input.Name.StartsWith("target")))
        {
            // Element type 7 is int64 in the ONNX type enum; Gather accepts int64 indices, so the
            // graph still runs.
            input.Type.TensorType.ElemType = 7;
        }

        File.WriteAllBytes(Model("decoder-int64.onnx"), model.ToByteArray());
        using var decoder = new OnnxDecoderSession(Model("decoder-int64.onnx"));
        var state = new float[OnnxDecoderSession.StateSize];
        var step = decoder.RunDecoderStep(new EncoderOutput(new float[1024 * 2], 2), targetToken: 1, state, state);

        Assert.Equal(100f, step.Logits[2]); // the row for target "▁hel" favours "lo"
    }

    [Fact]
    public async Task StreamingTranscriberSendsPartialThenFinalThroughParakeetEngine()
    {
        using var engine = new ParakeetEngine(Model("encoder-parakeet-tdt-0.6b-v2.onnx"), Model("decoder_joint-parakeet-tdt-0.6b-v2.onnx"), Model("parakeet_vocab_1024.json"));
        var transcriber = new StreamingTranscriber(engine, new StreamingOptions(chunkSamples: 8000, minSamplesForPartial: 4000, leftContextSamples: 16000));
        var updates = new List<StreamingUpdate>();
        transcriber.OnPartialResult = updates.Add;
        transcriber.StartRun();

        // 8000 silent, 12000 tone and 8000 silent samples make 28000.
        var audio = TestModels.Tone(silenceSeconds: 0.5, toneSeconds: 0.75); // 28000 samples: 3 chunks and a 4000-sample tail
        var start = DateTimeOffset.UtcNow;
        for (var offset = 0; offset < audio.Length; offset += 512)
        {
            // 28000 = 54 × 512 + 352, so the last slice, clamped by Math.Min, holds 352 samples.
            transcriber.FeedChunk(new AudioChunk(audio[offset..Math.Min(offset + 512, audio.Length)], 16000, start), isSpeechActive: true);
        }

        // After this chunk marks speech as stopped, one final update is expected; WhenIdle waits
        // for pending work before the checks.
        transcriber.FeedChunk(new AudioChunk(new float[512], 16000, start), isSpeechActive: false);
        await transcriber.WhenIdle();

        Assert.Equal([("hello", false), ("hello", true)], updates.Select(u => (u.Text, u.IsFinal)));
        Assert.Equal("hello", transcriber.CompletedTranscript());
    }

    /// <summary>Returns one logit row per call from a script of (token, duration), recording each call.</summary>
    private sealed class ScriptedBackend(params (int Token, int Duration)[] script) : ITdtDecoderBackend
    {
        public List<(int Target, int Time, float State)> Calls { get; } = [];

        /// <summary>Returns the token and duration as the backend's own prediction instead of logits.</summary>
        public bool Predicts { get; init; }

        public DecoderStepOutput RunDecoderStep(EncoderOutput encoderOutput, int targetToken, float[] state1, float[] state2, int timeIndex = 0)
        {
            // The script is indexed by call count, so a call past its end throws
            // IndexOutOfRangeException.
            var (token, duration) = script[Calls.Count];
            // Each returned state is filled with its call number, so the recorded state1[0] shows
            // which call's state reached the decoder.
            Calls.Add((targetToken, timeIndex, state1[0]));
            // Four token slots (the blank is slot 3 for a three-word vocabulary), then five
            // duration slots for 0 to 4; e.g. (1, 2) sets slots 1 and 6.
            var logits = new float[4 + 5];
            logits[token] = 1;
            logits[4 + duration] = 1;
            var state = Enumerable.Repeat((float)Calls.Count, DecoderConstants.StateSize).ToArray();
            return Predicts
                ? new DecoderStepOutput(new float[1], 1, state, state, token, duration)
                : new DecoderStepOutput(logits, logits.Length, state, state);
        }
    }
}
