using IceWhisper.Core.Asr;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Models;
using IceWhisper.Core.Pipeline;
using IceWhisper.Core.Vad;

namespace IceWhisper.Tests;

public sealed class DictationTests : IDisposable
{
    /// <summary>
    /// A fixed start keeps chunk timestamps predictable in the assertions.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    private ParakeetEngine CreateEngine()
    {
        TestModels.Write(_temp.Path);
        return new ParakeetEngine(_temp.File("encoder-parakeet-tdt-0.6b-v2.onnx"), _temp.File("decoder_joint-parakeet-tdt-0.6b-v2.onnx"), _temp.File("parakeet_vocab_1024.json"));
    }

    /// <summary>
    /// 512 samples at 16 kHz last 32 ms, so chunk i starts at 32·i ms.
    /// </summary>
    private static AudioChunk Chunk(float[] samples, int index) => new(samples, 16000, T0.AddMilliseconds(32 * index));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SpokenWordIsFoundBySileroAndTranscribedOnceSpeechEndsOrOnStop(bool toggleMode)
    {
        var audio = WavFileLoader.LoadMono16kFloat(TestModels.HelloWavPath);
        using var scorer = new OnnxVadScorer(TestModels.SileroPath);
        using var engine = CreateEngine();
        // Threshold 0.5, an 800 ms silence window, 32 holdover chunks and 250 ms of end silence
        // for the segmenter.
        var pipeline = new DictationPipeline(new FixedCapture(audio), new VadProcessor(scorer, 0.5f, 800, 32), new SpeechSegmenter(250), engine)
        {
            AllowSegmentFinals = toggleMode,
        };
        var events = new List<string>();
        var final = new ManualResetEventSlim();
        var idle = new ManualResetEventSlim();
        pipeline.OnStateChange = state => Record(events, state.ToString(), state == PipelineState.Idle ? idle : null);
        pipeline.OnFinalResult = result => Record(events, "final:" + result.Text, final);

        // Only whole 512-sample chunks are fed; a trailing partial chunk is dropped.
        for (var i = 0; (i + 1) * 512 <= audio.Length; i++)
        {
            pipeline.ProcessFixtureChunk(Chunk(audio[(i * 512)..((i + 1) * 512)], i));
        }

        // In toggle mode the final must arrive before Stop. Otherwise the test goes straight to
        // Stop.
        Assert.True(!toggleMode || final.Wait(TimeSpan.FromSeconds(10)));
        // The marker records whether the final came before or after Stop.
        Record(events, "stop", null);
        pipeline.Stop();
        Assert.True(idle.Wait(TimeSpan.FromSeconds(10)));

        lock (events)
        {
            Assert.Equal(["final:hello"], events.Where(e => e.StartsWith("final:")));
            Assert.Equal(toggleMode, events.IndexOf("final:hello") < events.IndexOf("stop"));
            var states = events.Where(e => !e.StartsWith("final:") && e != "stop").ToList();
            // Consecutive repeats of a state are collapsed before comparing, so duplicate
            // notifications do not fail the test.
            Assert.Equal(toggleMode
                ? ["Capturing", "Streaming", "Capturing", "Transcribing", "Capturing", "Idle"]
                : ["Capturing", "Streaming", "Capturing", "Transcribing", "Idle"], states.Where((e, i) => i == 0 || states[i - 1] != e));
        }
    }

    [Fact]
    public void VadProcessorThresholdSilenceWindowAndHoldoverEachMoveTheDecision()
    {
        float[] scores = [0.2f, 0.6f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f];
        string Decisions(float threshold, int silenceWindowMs, int holdoverChunks)
        {
            var vad = new VadProcessor(new ScriptedScorer(scores), threshold, silenceWindowMs, holdoverChunks);
            return string.Concat(scores.Select(_ => vad.Process(new float[512]) ? 'S' : '.'));
        }

        Assert.Equal(".SS....", Decisions(0.5f, 64, 0));  // one 32 ms low chunk is held, the second ends speech
        // A threshold above every score finds no speech at all.
        Assert.Equal(".......", Decisions(0.7f, 64, 0));
        Assert.Equal("SSS....", Decisions(0.15f, 64, 0));
        // A 128 ms window holds three low chunks instead of one.
        Assert.Equal(".SSSS..", Decisions(0.5f, 128, 0));
        Assert.Equal(".SSSSS.", Decisions(0.5f, 64, 5));

        var scorer = new ScriptedScorer([0.9f, 0.1f]);
        var processor = new VadProcessor(scorer, 0.5f, 800, 0);
        Assert.True(processor.Process(new float[512]));
        // Without Reset, the 0.1 score would fall inside the 800 ms silence window and still read
        // as speech.
        processor.Reset();
        Assert.False(processor.Process(new float[512]));
        Assert.Equal(1, scorer.Resets);
    }

    [Fact]
    public void SpeechSegmenterEmitsTheSpeechRunOnlyAfterTheEndSilence()
    {
        // 64 ms is two 32 ms chunks: one silent chunk is a pause, two end the run.
        var segmenter = new SpeechSegmenter(utteranceEndSilenceMs: 64);
        float[] ones = Enumerable.Repeat(1f, 512).ToArray(), twos = Enumerable.Repeat(2f, 512).ToArray(), silence = new float[512];
        Assert.Null(segmenter.Process(Chunk(silence, 0), false));
        Assert.Null(segmenter.Process(Chunk(ones, 1), true));
        Assert.Null(segmenter.Process(Chunk(silence, 2), false)); // a short pause does not end the run
        Assert.Null(segmenter.Process(Chunk(twos, 3), true));
        Assert.Null(segmenter.Process(Chunk(silence, 4), false));
        // Silent chunks, even the pause inside the run, are left out of the samples. The segment
        // spans chunk 1 start at 32 ms to chunk 3 end at 128 ms.
        var segment = segmenter.Process(Chunk(silence, 5), false)!;

        Assert.Equal(ones.Concat(twos), segment.Samples);
        Assert.Equal((16000d, T0.AddMilliseconds(32), T0.AddMilliseconds(128)), (segment.SampleRateHz, segment.StartTimeUtc, segment.EndTimeUtc));
        // Nothing is pending after the segment was emitted.
        Assert.Null(segmenter.Flush());

        segmenter.Process(Chunk(ones, 6), true);
        // Flush labels the pending 512 samples with the rate it is given.
        Assert.Equal((512, 8000d), segmenter.Flush(8000) is { } flushed ? (flushed.Samples.Length, flushed.SampleRateHz) : default);
        segmenter.Process(Chunk(ones, 7), true);
        segmenter.Reset();
        // Reset discards the pending run, so there is nothing to flush.
        Assert.Null(segmenter.Flush());
    }

    [Fact]
    public void StopFallsBackToTheFullAudioOnEveryRun()
    {
        var finals = new List<string>();
        var idle = new ManualResetEventSlim();
        // LengthAsr never blocks on the 3000-sample full recording.
        var pipeline = new DictationPipeline(new FixedCapture(new float[3000]), new ScriptedVad(false, false, false, false), new SpeechSegmenter(32), new LengthAsr())
        {
            OnFinalResult = result => { lock (finals) { finals.Add(result.Text); } },
            OnStateChange = state => { if (state == PipelineState.Idle) { idle.Set(); } },
        };

        // No speech, so no segment: Stop transcribes everything captured, in the second run too.
        for (var run = 0; run < 2; run++)
        {
            idle.Reset();
            pipeline.ProcessFixtureChunk(Chunk(new float[512], 0));
            pipeline.ProcessFixtureChunk(Chunk(new float[512], 1));
            pipeline.Stop();
            Assert.True(idle.Wait(TimeSpan.FromSeconds(10)));
        }

        Assert.Equal(["3000 samples", "3000 samples"], finals);
    }

    [Theory]
    [InlineData(true, new[] { true, true, false, true }, new[] { "1024 samples", "512 samples" })]
    [InlineData(false, new[] { true, true, false, false }, new[] { "1024 samples" })]
    public void StopWaitsForASegmentStillBeingTranscribedAndKeepsItsFinal(bool streaming, bool[] speech, string[] expected)
    {
        // The segment's transcription is still running when Stop comes: a flushed tail is
        // transcribed after it, and the full audio is not transcribed again.
        var asr = new LengthAsr();
        var finals = new List<string>();
        var idle = new ManualResetEventSlim();
        var pipeline = new DictationPipeline(new FixedCapture(new float[3000]), new ScriptedVad(speech), new SpeechSegmenter(32), asr, new StreamingOptions(enabled: streaming))
        {
            OnFinalResult = result => { lock (finals) { finals.Add(result.Text); } },
            OnStateChange = state => { if (state == PipelineState.Idle) { idle.Set(); } },
        };
        // The segment's transcription now blocks until after Stop.
        asr.Gate.Reset();
        for (var i = 0; i < speech.Length; i++)
        {
            pipeline.ProcessFixtureChunk(Chunk(new float[512], i));
        }

        // Stop is sent only once that transcription is underway.
        Assert.True(asr.Entered.Wait(TimeSpan.FromSeconds(10)));
        pipeline.Stop();
        asr.Gate.Set();
        Assert.True(idle.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(expected, finals);
    }

    [Fact]
    public async Task WhisperNetStreamingProviderRevisesPartialsAndCompletesWhenSpeechEnds()
    {
        using var engine = CreateEngine();
        var provider = new WhisperNetStreamingProvider(engine, updateIntervalMs: 400);
        var updates = new List<StreamingUpdate>();
        provider.OnPartialResult = updates.Add;
        provider.StartRun();
        var audio = TestModels.Tone();

        // 16000 samples are one second at 16 kHz; the partial's AudioSamples reports that count.
        provider.FeedChunk(Chunk(audio[..16000], 0), isSpeechActive: true);
        await provider.WhenIdle();
        // Waiting 450 ms exceeds the 400 ms update interval, so the next feed yields a new
        // partial.
        await Task.Delay(450);
        provider.FeedChunk(Chunk(audio[16000..], 1), isSpeechActive: true);
        await provider.WhenIdle();
        // The silent chunk adds no audio, so the final revision still reports 24000 samples.
        provider.FeedChunk(Chunk(new float[512], 2), isSpeechActive: false);
        await provider.WhenIdle();

        Assert.Equal([("hello", false, 1, 16000), ("hello", false, 2, 24000), ("hello", true, 3, 24000)],
            updates.Select(u => (u.Text, u.IsFinal, u.Revision, u.AudioSamples)));
        Assert.Equal("hello", provider.CompletedTranscript());
    }

    [Fact]
    public async Task StreamingProvidersKeepSpeechThatArrivesWhileADecodeIsStillRunning()
    {
        // A chunk result still pending when speech ends with a short tail joins the completed text.
        var asr = new LengthAsr();
        var transcriber = new StreamingTranscriber(asr, new StreamingOptions(chunkSamples: 512, minSamplesForPartial: 512, leftContextSamples: 512));
        transcriber.StartRun();
        transcriber.FeedChunk(Chunk(new float[512], 0), isSpeechActive: true);
        await transcriber.WhenIdle();
        // The chunk-1 decode blocks while the short chunk and the end of speech arrive.
        asr.Gate.Reset();
        transcriber.FeedChunk(Chunk(new float[512], 1), isSpeechActive: true);
        transcriber.FeedChunk(Chunk(new float[100], 2), isSpeechActive: true);
        transcriber.FeedChunk(Chunk(new float[512], 3), isSpeechActive: false);
        asr.Gate.Set();
        await transcriber.WhenIdle();
        // Completed pieces are joined with a space, in decode order.
        Assert.Equal("512 samples 1024 samples", transcriber.CompletedTranscript());

        // Speech fed while an utterance's final decode runs starts the next utterance.
        var provider = new WhisperNetStreamingProvider(asr);
        provider.StartRun();
        provider.FeedChunk(Chunk(new float[512], 0), isSpeechActive: true);
        await provider.WhenIdle();
        // The final decode of the first utterance blocks while new speech arrives.
        asr.Gate.Reset();
        provider.FeedChunk(Chunk(new float[512], 1), isSpeechActive: false);
        provider.FeedChunk(Chunk(new float[1000], 2), isSpeechActive: true);
        asr.Gate.Set();
        await provider.WhenIdle();
        provider.FeedChunk(Chunk(new float[512], 3), isSpeechActive: false);
        await provider.WhenIdle();
        Assert.Equal("1000 samples", provider.CompletedTranscript());
    }

    [Fact]
    public void CaptureHandsOnChunksAndKeepsTheRecordingWhenTheDeviceStoppedOnItsOwn()
    {
        using var capture = new AudioCaptureService(chunkSize: 512);
        var chunks = new List<int>();
        capture.OnAudioChunk = chunk => chunks.Add(chunk.Samples.Length);
        // 1300 samples make two whole chunks; the other 276 are not handed on.
        capture.ProcessConvertedSamples(new float[1300]);

        Assert.Equal([512, 512], chunks);
        // StopCapture still returns all 1300 samples, including those never sent as a chunk.
        Assert.Equal(1300, capture.StopCapture().Length);
    }

    private static void Record(List<string> events, string entry, ManualResetEventSlim? signal)
    {
        lock (events)
        {
            events.Add(entry);
        }

        // The signal is set after the entry is recorded, so a waiter always finds it.
        signal?.Set();
    }

    private sealed class ScriptedScorer(float[] scores) : IVadScoring
    {
        private int _next;

        public int Resets { get; private set; }

        /// <summary>
        /// Calling more often than scripted throws, which fails the test.
        /// </summary>
        public float SpeechProbability(float[] chunk) => scores[_next++];

        public void Reset() => Resets++;
    }

    private sealed class ScriptedVad(params bool[] decisions) : IVadProcessor
    {
        private int _next;

        public bool Process(float[] chunk) => decisions[_next++];

        public void Reset()
        {
        }
    }

    /// <summary>Answers with the sample count; holds each call until Gate is set.</summary>
    private sealed class LengthAsr : IAsrTranscriber
    {
        /// <summary>
        /// Starts set, so calls pass straight through unless a test resets it.
        /// </summary>
        public ManualResetEventSlim Gate { get; } = new(true);

        public ManualResetEventSlim Entered { get; } = new();

        public TranscriptionResult Transcribe(float[] audio, CancellationToken cancellationToken = default)
        {
            // Only the full-recording fallback has 3000 samples; segments and tails wait on Gate.
            if (audio.Length != 3000)
            {
                Entered.Set();
                Gate.Wait();
            }

            return new TranscriptionResult($"{audio.Length} samples", [], true);
        }
    }

    private sealed class FixedCapture(float[] audio) : IAudioCaptureSource
    {
        public Action<AudioChunk>? OnAudioChunk { get; set; }

        public void StartCapture(string? deviceId = null)
        {
        }

        /// <summary>
        /// The same array is returned every run, so each run has 3000 captured samples.
        /// </summary>
        public float[] StopCapture() => audio;
    }
}
