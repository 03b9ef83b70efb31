/*
 * Benchmarks streaming transcription against batch transcription on utterances listed in a
 * JSON-lines manifest, and prints latency and accuracy metrics as key=value lines. Run finds the
 * manifest and model files. For each fixture it transcribes the audio once in batch with one
 * shared engine, then feeds the same audio in 512-sample frames to a fresh StreamingTranscriber
 * whose callback records timestamped partial updates. After feeding, it waits for updates to stop
 * and the transcriber to go idle, then derives first-partial latency, update intervals, reset
 * counts, relative WER change and per-stage timings. Percentiles of these feed the summary and two
 * gate lines, and an optional soak loop reuses the same engine, fixtures and options until a time
 * budget runs out.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using IceWhisper.Core.Asr;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.Models;
using IceWhisper.Core.Pipeline;

namespace IceWhisper.Cli;

public static class Phase4Bench
{
    /// <summary>
    /// Returns 2 when no manifest or no fixtures are found, 1 when model paths cannot be resolved,
    /// and 0 otherwise, even when a gate prints False or some audio files were skipped. An
    /// ArgumentException from ParseOptions is not caught here.
    /// </summary>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        var options = ParseOptions(args);
        var manifestPath = ResolveManifestPath(options.GetValueOrDefault("--manifest"));
        if (manifestPath is null)
        {
            stderr.WriteLine("[Phase4Bench] Unable to locate manifest.jsonl.");
            return 2;
        }

        // Unset or non-integer values fall back silently: 3 utterances, no soak, and frames fed as
        // fast as possible.
        var maxUtterances = ReadIntEnv("ICEWHISPER_PHASE4_UTTERANCES", 3);
        var soakMinutes = ReadIntEnv("ICEWHISPER_PHASE4_SOAK_MINUTES", 0);
        var realtimeFeed = ReadBoolEnv("ICEWHISPER_PHASE4_REALTIME", false);
        const int sampleRate = 16000;

        // LoadFixtures is lazy, so Take stops reading the manifest after maxUtterances usable
        // entries; a zero or negative count yields no fixtures and exit code 2.
        var fixtures = LoadFixtures(manifestPath).Take(maxUtterances).ToList();
        if (fixtures.Count == 0)
        {
            stderr.WriteLine("[Phase4Bench] No fixtures found in manifest.");
            return 2;
        }

        ModelPaths paths;
        try
        {
            paths = ModelPathResolver.Resolve();
        }
        catch (FileNotFoundException ex)
        {
            stderr.WriteLine($"[Phase4Bench] {ex.Message}");
            return 1;
        }

        // One engine serves the batch pass, every streaming transcriber and the soak loop, and is
        // disposed when Run returns.
        using var engine = new ParakeetEngine(paths.EncoderPath, paths.DecoderPath, paths.VocabularyPath);
        var streamingOptions = BuildStreamingOptionsFromEnv();

        // These lists gather samples across all fixtures; percentiles are taken only after the
        // loop.
        var firstPartialSamples = new List<double>();
        var partialIntervalSamples = new List<double>();
        var resetCounts = new List<int>();
        var deltaPctSamples = new List<double>();
        var featureSamples = new List<double>();
        var encoderSamples = new List<double>();
        var decoderSamples = new List<double>();

        foreach (var fixture in fixtures)
        {
            // A skipped fixture still counts in the utterances= line, because that line prints
            // fixtures.Count.
            var wavPath = ResolveAudioPath(manifestPath, fixture.AudioPath);
            if (wavPath is null)
            {
                stderr.WriteLine($"[Phase4Bench] Missing audio file for {fixture.SampleId}: {fixture.AudioPath}");
                continue;
            }

            var samples = WavFileLoader.LoadMono16kFloat(wavPath);
            // The batch transcript is the baseline that the streaming final transcript is compared
            // with.
            var batchResult = engine.Transcribe(samples);

            var transcriber = new StreamingTranscriber(engine, streamingOptions);
            var updateEvents = new List<PartialEvent>();
            DateTimeOffset? firstPartialAt = null;
            // firstPartialAt is captured by the closure and set only by the first update;
            // updateEvents keeps every update in arrival order for the interval, reset and timing
            // metrics.
            transcriber.OnPartialResult = update =>
            {
                var eventTime = DateTimeOffset.UtcNow;
                updateEvents.Add(new PartialEvent(eventTime, update));
                if (firstPartialAt is null)
                {
                    firstPartialAt = eventTime;
                }
            };

            transcriber.StartRun();

            // runStart is taken after StartRun and after the batch pass, so first-partial latency
            // covers only the streaming feed.
            var runStart = DateTimeOffset.UtcNow;
            // 512 samples at 16 kHz are 32 ms, which is why chunk timestamps advance 32 ms per
            // frame; for example 48,000 samples give 94 frames, the last holding 384 samples but
            // still advancing 32 ms.
            const int frameSamples = 512;
            var baseTime = runStart;
            for (var offset = 0; offset < samples.Length; offset += frameSamples)
            {
                var count = Math.Min(frameSamples, samples.Length - offset);
                var frame = new float[count];
                Array.Copy(samples, offset, frame, 0, count);
                transcriber.FeedChunk(new AudioChunk(frame, sampleRate, baseTime), isSpeechActive: true);
                baseTime = baseTime.AddMilliseconds(32d);

                // Without realtime pacing, frames arrive as fast as FeedChunk returns, so
                // latencies reflect processing speed rather than live audio timing.
                if (realtimeFeed)
                {
                    Thread.Sleep(32);
                }
            }

            // A trailing silent frame marked isSpeechActive false signals the end of the
            // utterance so the transcriber can flush its final result.
            transcriber.FeedChunk(new AudioChunk(new float[frameSamples], sampleRate, baseTime), isSpeechActive: false);
            // Waiting for updates to stop comes first, then WhenIdle; metrics below read
            // updateEvents and the completed transcript only after both.
            WaitForQuiescence(updateEvents);
            WaitForIdle(transcriber, stderr, fixture.SampleId);

            // A fixture that never produced a partial adds no first-partial sample, so it does not
            // affect that percentile.
            if (firstPartialAt is not null)
            {
                firstPartialSamples.Add((firstPartialAt.Value - runStart).TotalMilliseconds);
            }

            var resetCount = CountPartialResets(updateEvents.Select(e => e.Update));
            resetCounts.Add(resetCount);
            partialIntervalSamples.AddRange(CalcPartialIntervals(updateEvents));

            var normalizedReference = NormalizeForWer(fixture.Transcript);
            var normalizedBatch = NormalizeForWer(batchResult.Text);
            // A null completed transcript becomes empty, which scores WER 1.0 unless the reference
            // is also empty.
            var normalizedStreaming = NormalizeForWer(transcriber.CompletedTranscript() ?? string.Empty);

            var batchWer = ComputeWer(normalizedReference, normalizedBatch);
            var streamingFinalWer = ComputeWer(normalizedReference, normalizedStreaming);
            var deltaPct = ComputeRelativeDeltaPct(batchWer, streamingFinalWer);
            deltaPctSamples.Add(deltaPct);

            // Non-positive stage timings are skipped, so updates without a measurement do not pull
            // the percentiles down.
            foreach (var update in updateEvents.Select(e => e.Update))
            {
                if (update.FeatureMs > 0)
                {
                    featureSamples.Add(update.FeatureMs);
                }

                if (update.EncoderMs > 0)
                {
                    encoderSamples.Add(update.EncoderMs);
                }

                if (update.DecoderMs > 0)
                {
                    decoderSamples.Add(update.DecoderMs);
                }
            }
        }

        var p50FirstPartialMs = Percentile(firstPartialSamples, 0.50);
        var p95FirstPartialMs = Percentile(firstPartialSamples, 0.95);
        var p50PartialIntervalMs = Percentile(partialIntervalSamples, 0.50);
        var p95PartialIntervalMs = Percentile(partialIntervalSamples, 0.95);
        // Empty sample lists give NaN, which F2 prints as NaN; NaN comparisons are false, so the
        // gate lines then print False.
        var avgResetCount = resetCounts.Count > 0 ? resetCounts.Average() : double.NaN;
        var p95DeltaPct = Percentile(deltaPctSamples, 0.95);
        var p95FeatureMs = Percentile(featureSamples, 0.95);
        var p95EncoderMs = Percentile(encoderSamples, 0.95);
        var p95DecoderMs = Percentile(decoderSamples, 0.95);

        stdout.WriteLine("Phase4Bench Summary");
        stdout.WriteLine($"utterances={fixtures.Count}");
        stdout.WriteLine($"first_partial_ms_p50={p50FirstPartialMs:F2}");
        stdout.WriteLine($"first_partial_ms_p95={p95FirstPartialMs:F2}");
        stdout.WriteLine($"partial_interval_ms_p50={p50PartialIntervalMs:F2}");
        stdout.WriteLine($"partial_interval_ms_p95={p95PartialIntervalMs:F2}");
        stdout.WriteLine($"partial_reset_count_avg={avgResetCount:F2}");
        stdout.WriteLine($"final_vs_batch_wer_p95_pct={p95DeltaPct:F2}");
        stdout.WriteLine($"feature_ms_p95={p95FeatureMs:F2}");
        stdout.WriteLine($"encoder_ms_p95={p95EncoderMs:F2}");
        stdout.WriteLine($"decoder_ms_p95={p95DecoderMs:F2}");
        // Gates are informational: first-partial p95 at most 3000 ms and WER-change p95 at most 5
        // percent; neither changes the exit code.
        stdout.WriteLine($"gate_first_partial_p95_le_3000={p95FirstPartialMs <= 3000}");
        stdout.WriteLine($"gate_final_vs_batch_wer_p95_le_5pct={p95DeltaPct <= 5.0d}");

        // Soak output follows the summary, so summary lines are already written even if the soak
        // loop throws.
        if (soakMinutes > 0)
        {
            var soakResult = RunSoak(
                engine,
                manifestPath,
                fixtures,
                sampleRate,
                TimeSpan.FromMinutes(soakMinutes),
                streamingOptions,
                realtimeFeed);

            stdout.WriteLine("Phase4Bench Soak");
            stdout.WriteLine($"soak_minutes={soakMinutes}");
            stdout.WriteLine($"soak_iterations={soakResult.Iterations}");
            stdout.WriteLine($"soak_failures={soakResult.Failures}");
            stdout.WriteLine($"soak_first_partial_failures={soakResult.FirstPartialFailures}");
            stdout.WriteLine($"soak_duration_s={(int)soakResult.Elapsed.TotalSeconds}");
            stdout.WriteLine($"soak_mem_delta_mb={soakResult.MemoryDeltaMb:F2}");
        }

        return 0;
    }

    /// <summary>
    /// Tokens not starting with "--" are skipped; each "--key" consumes the next token as its value
    /// even if that also starts with "--". Keys are case-insensitive and a repeated key keeps its
    /// last value. Example: ["x", "--manifest", "m.jsonl"] gives {"--manifest": "m.jsonl"}.
    /// </summary>
    internal static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var key = args[i];
            if (!key.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            if (i + 1 >= args.Length)
            {
                throw new ArgumentException($"Missing value for option '{key}'.");
            }

            options[key] = args[i + 1];
            i++;
        }

        return options;
    }

    /// <summary>
    /// An explicit path is used only if the file exists; otherwise it falls back silently to the
    /// working directory, then the application base directory, returning null when neither has the
    /// file.
    /// </summary>
    private static string? ResolveManifestPath(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath))
        {
            return Path.GetFullPath(explicitPath);
        }

        var candidates = new[]
        {
            Path.Combine(Directory.GetCurrentDirectory(), "phase1", "eval_data", "librispeech_test_clean", "manifest.jsonl"),
            Path.Combine(AppContext.BaseDirectory, "phase1", "eval_data", "librispeech_test_clean", "manifest.jsonl"),
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Tries the path as given, then relative to the manifest's folder, then relative to the
    /// working directory; the last two run only when the manifest path has a folder part.
    /// </summary>
    private static string? ResolveAudioPath(string manifestPath, string audioPath)
    {
        if (File.Exists(audioPath))
        {
            return Path.GetFullPath(audioPath);
        }

        var manifestDir = Path.GetDirectoryName(manifestPath);
        if (!string.IsNullOrWhiteSpace(manifestDir))
        {
            var fromManifestDir = Path.Combine(manifestDir, audioPath);
            if (File.Exists(fromManifestDir))
            {
                return Path.GetFullPath(fromManifestDir);
            }

            var fromCurrentDirectory = Path.Combine(Directory.GetCurrentDirectory(), audioPath);
            if (File.Exists(fromCurrentDirectory))
            {
                return Path.GetFullPath(fromCurrentDirectory);
            }
        }

        return null;
    }

    /// <summary>
    /// Blank lines and entries without an audio path are skipped; a malformed JSON line throws
    /// JsonException, which Run does not catch.
    /// </summary>
    private static IEnumerable<ManifestEntry> LoadFixtures(string manifestPath)
    {
        foreach (var line in File.ReadLines(manifestPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var fixture = JsonSerializer.Deserialize<ManifestEntry>(line);
            if (fixture is null || string.IsNullOrWhiteSpace(fixture.AudioPath))
            {
                continue;
            }

            yield return fixture;
        }
    }

    /// <summary>
    /// Polls every 25 ms and returns once 200 ms pass after the newest update's timestamp, or after
    /// 5 s in total. If no update ever arrives, lastSeen stays null and the full 5 s is spent.
    /// </summary>
    private static void WaitForQuiescence(List<PartialEvent> events)
    {
        var timeout = TimeSpan.FromSeconds(5);
        var quietPeriod = TimeSpan.FromMilliseconds(200);
        var start = Stopwatch.StartNew();
        DateTimeOffset? lastSeen = events.Count > 0 ? events[^1].Timestamp : null;

        while (start.Elapsed < timeout)
        {
            if (events.Count > 0)
            {
                var latest = events[^1].Timestamp;
                if (lastSeen is null || latest != lastSeen.Value)
                {
                    lastSeen = latest;
                }
            }

            if (lastSeen is not null && DateTimeOffset.UtcNow - lastSeen.Value >= quietPeriod)
            {
                return;
            }

            Thread.Sleep(25);
        }
    }

    /// <summary>
    /// Blocks on WhenIdle and swallows any exception, logging it only when stderr is given, so a
    /// failed run still contributes metrics; the soak loop passes null and logs nothing.
    /// </summary>
    private static void WaitForIdle(StreamingTranscriber transcriber, TextWriter? stderr, string? sampleId)
    {
        try
        {
            transcriber.WhenIdle().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            if (stderr is not null)
            {
                var suffix = string.IsNullOrWhiteSpace(sampleId) ? string.Empty : $" sample={sampleId}";
                stderr.WriteLine($"[Phase4Bench] WhenIdle failed{suffix}: {ex.GetType().Name} {ex.Message}");
            }
        }
    }

    /// <summary>
    /// A reset is an update that is shorter than the previous text and not its prefix. "the cat
    /// sat" to "the cap" counts; "the cat sat" to "the cat" does not (prefix); "the cat" to "the
    /// dog sat" does not (longer). The first update never counts.
    /// </summary>
    private static int CountPartialResets(IEnumerable<StreamingUpdate> updates)
    {
        string? previous = null;
        var resets = 0;

        foreach (var update in updates)
        {
            if (previous is not null
                && update.Text.Length < previous.Length
                && !previous.StartsWith(update.Text, StringComparison.Ordinal))
            {
                resets++;
            }

            previous = update.Text;
        }

        return resets;
    }

    /// <summary>
    /// n events give n-1 gaps in milliseconds; fewer than two events yield none.
    /// </summary>
    private static IEnumerable<double> CalcPartialIntervals(IReadOnlyList<PartialEvent> events)
    {
        for (var i = 1; i < events.Count; i++)
        {
            yield return (events[i].Timestamp - events[i - 1].Timestamp).TotalMilliseconds;
        }
    }

    /// <summary>
    /// The baseline is floored at 0.0001 so a perfect batch WER does not divide by zero. Batch 0.10
    /// and streaming 0.12 give 20 percent; batch 0 and streaming 0.05 give 50,000 percent; a better
    /// streaming result is negative.
    /// </summary>
    private static double ComputeRelativeDeltaPct(double batchWer, double streamingWer)
    {
        var baseline = Math.Max(batchWer, 0.0001d);
        var delta = streamingWer - batchWer;
        return (delta / baseline) * 100d;
    }

    /// <summary>
    /// Lowercases the text and turns every character that is neither a letter, a digit nor
    /// whitespace into a space, then collapses runs of spaces: "Hello, World!" becomes "hello
    /// world".
    /// </summary>
    private static string NormalizeForWer(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var cleaned = new string(text
            .ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch) ? ch : ' ')
            .ToArray());

        return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// An empty reference scores 0 against an empty hypothesis and 1 otherwise. Otherwise it is
    /// word edit distance over reference length, which can exceed 1: reference "a b c" against "a x
    /// c d" needs one substitution and one insertion, giving 2/3.
    /// </summary>
    private static double ComputeWer(string reference, string hypothesis)
    {
        var refWords = reference.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hypWords = hypothesis.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (refWords.Length == 0)
        {
            return hypWords.Length == 0 ? 0.0d : 1.0d;
        }

        var distance = LevenshteinDistance(refWords, hypWords);
        return (double)distance / refWords.Length;
    }

    /// <summary>
    /// Dynamic programming where matrix[r, c] is the fewest word edits turning the first r
    /// reference words into the first c hypothesis words; the borders are pure deletions or
    /// insertions. Words match by ordinal string equality, and memory grows with the product of
    /// both lengths.
    /// </summary>
    private static int LevenshteinDistance(string[] reference, string[] hypothesis)
    {
        var rows = reference.Length + 1;
        var cols = hypothesis.Length + 1;
        var matrix = new int[rows, cols];

        for (var r = 0; r < rows; r++)
        {
            matrix[r, 0] = r;
        }

        for (var c = 0; c < cols; c++)
        {
            matrix[0, c] = c;
        }

        for (var r = 1; r < rows; r++)
        {
            for (var c = 1; c < cols; c++)
            {
                var substitutionCost = reference[r - 1] == hypothesis[c - 1] ? 0 : 1;
                matrix[r, c] = Math.Min(
                    Math.Min(matrix[r - 1, c] + 1, matrix[r, c - 1] + 1),
                    matrix[r - 1, c - 1] + substitutionCost);
            }
        }

        return matrix[rows - 1, cols - 1];
    }

    /// <summary>
    /// Nearest-rank percentile on a sorted copy: index = ceil(p·n) - 1, clamped to the array. For n
    /// = 3, p = 0.95 gives ceil(2.85) - 1 = 2, the maximum, and p = 0.5 gives index 1; an empty
    /// list gives NaN.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return double.NaN;
        }

        var sorted = values.OrderBy(v => v).ToArray();
        var rank = (int)Math.Ceiling(percentile * sorted.Length) - 1;
        rank = Math.Clamp(rank, 0, sorted.Length - 1);
        return sorted[rank];
    }

    /// <summary>
    /// The preset supplies defaults, each environment variable may override them, and
    /// StreamingTuning clamps the results before they become sample counts at 16 kHz. If a 500 ms
    /// chunk, 1000 ms left and 250 ms right context survive clamping, this yields 8000 chunk
    /// samples, a 4000-sample partial minimum, 16000 and 4000 context samples, and a 28000-sample
    /// context cap.
    /// </summary>
    private static StreamingOptions BuildStreamingOptionsFromEnv()
    {
        var preset = ParseStreamingPreset(Environment.GetEnvironmentVariable("ICEWHISPER_STREAMING_PRESET"));
        var (presetChunkMs, presetLeftMs, presetRightMs) = StreamingTuning.Preset(preset);

        var chunkMs = StreamingTuning.ClampChunkMs(ReadIntEnv("ICEWHISPER_STREAMING_CHUNK_MS", presetChunkMs));
        var leftMs = StreamingTuning.ClampLeftContextMs(ReadIntEnv("ICEWHISPER_STREAMING_LEFT_CONTEXT_MS", presetLeftMs));
        var rightMs = StreamingTuning.ClampRightContextMs(ReadIntEnv("ICEWHISPER_STREAMING_RIGHT_CONTEXT_MS", presetRightMs));

        const int sampleRate = 16_000;
        // The floors keep chunk size at least 1 sample, the partial minimum at least 512 samples,
        // and the context cap at least 2048 samples.
        var chunkSamples = Math.Max(1, (int)Math.Round(sampleRate * (chunkMs / 1000d)));
        var minEncoderSamples = Math.Max(512, chunkSamples / 2);
        var leftSamples = Math.Max(0, (int)Math.Round(sampleRate * (leftMs / 1000d)));
        var rightSamples = Math.Max(0, (int)Math.Round(sampleRate * (rightMs / 1000d)));
        var maxUtteranceSamples = Math.Max(chunkSamples + leftSamples + rightSamples, 2048);

        return new StreamingOptions(
            enabled: true,
            chunkSamples: chunkSamples,
            minSamplesForPartial: minEncoderSamples,
            leftContextSamples: leftSamples,
            rightContextSamples: rightSamples,
            maxContextSamples: maxUtteranceSamples,
            maxConsecutiveFailures: 3);
    }

    /// <summary>
    /// Blank or unrecognised values fall back to Balanced; matching ignores case and surrounding
    /// spaces.
    /// </summary>
    private static StreamingLatencyPreset ParseStreamingPreset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return StreamingLatencyPreset.Balanced;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "low" or "lowlatency" or "low_latency" => StreamingLatencyPreset.LowLatency,
            "accuracy" or "accurate" => StreamingLatencyPreset.Accuracy,
            _ => StreamingLatencyPreset.Balanced,
        };
    }

    /// <summary>
    /// An unset or unparsable variable returns the fallback.
    /// </summary>
    private static int ReadIntEnv(string name, int fallback)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : fallback;
    }

    /// <summary>
    /// Only 1, true, yes and on count as true, ignoring case; any other non-blank value is false
    /// rather than the fallback, and the value is not trimmed.
    /// </summary>
    private static bool ReadBoolEnv(string name, bool fallback)
    {
        var raw = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        return raw.Equals("1", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cycles through the fixtures round-robin until the duration elapses, without a batch pass.
    /// The time check happens only between utterances, so the run can overshoot by one utterance.
    /// Memory is measured with forced full collections before and after, so the delta covers the
    /// managed heap and can be negative.
    /// </summary>
    private static SoakResult RunSoak(
        ParakeetEngine engine,
        string manifestPath,
        List<ManifestEntry> fixtures,
        int sampleRate,
        TimeSpan duration,
        StreamingOptions streamingOptions,
        bool realtime)
    {
        var sw = Stopwatch.StartNew();
        var iterations = 0;
        var failures = 0;
        var firstPartialFailures = 0;
        var startBytes = GC.GetTotalMemory(forceFullCollection: true);

        const int frameSamples = 512;
        var fixtureIndex = 0;
        while (sw.Elapsed < duration)
        {
            // Run has already returned when fixtures is empty, so the modulo never divides by
            // zero.
            var entry = fixtures[fixtureIndex];
            fixtureIndex = (fixtureIndex + 1) % fixtures.Count;
            var wavPath = ResolveAudioPath(manifestPath, entry.AudioPath);
            // Unresolvable audio counts as a failure and loops straight on; if no audio resolves,
            // the loop spins on failures until the duration ends.
            if (string.IsNullOrWhiteSpace(wavPath))
            {
                failures++;
                continue;
            }

            var samples = WavFileLoader.LoadMono16kFloat(wavPath);
            var transcriber = new StreamingTranscriber(engine, streamingOptions);
            var updateEvents = new List<PartialEvent>();
            DateTimeOffset? firstPartialAt = null;
            transcriber.OnPartialResult = update =>
            {
                var eventTime = DateTimeOffset.UtcNow;
                updateEvents.Add(new PartialEvent(eventTime, update));
                firstPartialAt ??= eventTime;
            };

            // Exceptions from StartRun or FeedChunk count as failures; WhenIdle errors are
            // swallowed inside WaitForIdle, so those iterations still count as completed.
            try
            {
                transcriber.StartRun();

                var baseTime = DateTimeOffset.UtcNow;
                for (var offset = 0; offset < samples.Length; offset += frameSamples)
                {
                    var count = Math.Min(frameSamples, samples.Length - offset);
                    var frame = new float[count];
                    Array.Copy(samples, offset, frame, 0, count);
                    transcriber.FeedChunk(new AudioChunk(frame, sampleRate, baseTime), isSpeechActive: true);
                    baseTime = baseTime.AddMilliseconds(32d);

                    if (realtime)
                    {
                        Thread.Sleep(32);
                    }
                }

                transcriber.FeedChunk(new AudioChunk(new float[frameSamples], sampleRate, baseTime), isSpeechActive: false);
                WaitForQuiescence(updateEvents);
                WaitForIdle(transcriber, stderr: null, entry.SampleId);

                // An iteration with no partial still counts in iterations and is also counted
                // separately here.
                if (firstPartialAt is null)
                {
                    firstPartialFailures++;
                }

                iterations++;
            }
            catch
            {
                failures++;
            }
        }

        var endBytes = GC.GetTotalMemory(forceFullCollection: true);
        // Bytes are converted to mebibytes: a growth of 3,145,728 bytes reports 3.00.
        var memoryDeltaMb = (endBytes - startBytes) / (1024.0 * 1024.0);
        return new SoakResult(iterations, failures, firstPartialFailures, sw.Elapsed, memoryDeltaMb);
    }

    private sealed record SoakResult(
        int Iterations,
        int Failures,
        int FirstPartialFailures,
        TimeSpan Elapsed,
        double MemoryDeltaMb);

    /// <summary>
    /// The snake_case properties match the manifest's JSON keys, because default deserialization
    /// matches names exactly. The PascalCase views turn missing values into empty strings.
    /// </summary>
    private sealed class ManifestEntry
    {
        public string? sample_id { get; set; }
        public string? audio_path { get; set; }
        public string? transcript { get; set; }
        public double duration_s { get; set; }
        public int sample_rate { get; set; }

        public string SampleId => sample_id ?? string.Empty;
        public string AudioPath => audio_path ?? string.Empty;
        public string Transcript => transcript ?? string.Empty;
    }

    /// <summary>
    /// Pairs the wall-clock time an update was received with the update itself; intervals and
    /// first-partial latency use this time, not the chunk timestamps.
    /// </summary>
    private sealed record PartialEvent(DateTimeOffset Timestamp, StreamingUpdate Update);
}
