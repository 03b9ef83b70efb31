/*
 * Drives the transcription command line in-process through TranscriptionCli.Run, capturing the
 * exit code and both output streams in string writers. Each test instance writes test models into
 * a temporary directory and points ICEWHISPER_MODELS_DIR at it, then restores the earlier value on
 * dispose. The Environment collection stops these tests running in parallel with others that
 * change that variable.
 */
using IceWhisper.Cli;

namespace IceWhisper.Tests;

[Collection("Environment")]
public sealed class TranscriptionCliTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Read when the field is initialised, before the constructor overwrites the variable, so
    /// Dispose can restore it even when it was unset (null).
    /// </summary>
    private readonly string? _previousModelsDir = Environment.GetEnvironmentVariable("ICEWHISPER_MODELS_DIR");

    public TranscriptionCliTests()
    {
        Environment.SetEnvironmentVariable("ICEWHISPER_MODELS_DIR", TestModels.Write(_temp.Path));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ICEWHISPER_MODELS_DIR", _previousModelsDir);
        _temp.Dispose();
    }

    private static (int Code, string Stdout, string Stderr) Run(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var code = TranscriptionCli.Run(args, stdout, stderr);
        // Only stdout is trimmed, because tests compare it exactly; stderr is only searched with
        // Contains.
        return (code, stdout.ToString().Trim(), stderr.ToString());
    }

    [Fact]
    public void TranscribesWavFilesWithModelsFromTheEnvironmentAndReportsErrors()
    {
        var tone = Run(TestModels.WriteWav(_temp.File("tone.wav"), TestModels.Tone()));
        Assert.Equal((0, "hello"), (tone.Code, tone.Stdout));
        // An all-zero buffer should give an empty transcript and still exit 0.
        var silence = Run(TestModels.WriteWav(_temp.File("silence.wav"), new float[16000]), "--model", "parakeet-tdt-0.6b");
        Assert.Equal((0, ""), (silence.Code, silence.Stdout));

        // A missing argument exits with 2, while a missing file or a bad model exits with 1.
        var noArguments = Run();
        Assert.Equal(2, noArguments.Code);
        Assert.Contains("Usage", noArguments.Stderr);

        var missing = Run(_temp.File("missing.wav"));
        Assert.Equal(1, missing.Code);
        Assert.Contains("missing.wav", missing.Stderr);
        Assert.Contains("Unknown model id", Run(_temp.File("tone.wav"), "--model", "nope").Stderr);
        Assert.Equal(1, Run(_temp.File("tone.wav"), "--model", "whisper-base").Code);
    }

    [Fact]
    public void Phase4BenchRunsTheManifestThroughTheStreamingTranscriber()
    {
        TestModels.WriteWav(_temp.File("tone.wav"), TestModels.Tone());
        File.WriteAllText(_temp.File("manifest.jsonl"), """{"sample_id":"a","audio_path":"tone.wav","transcript":"hello"}""" + "\n");

        var (code, stdout, _) = Run("phase4-bench", "--manifest", _temp.File("manifest.jsonl"));

        Assert.Equal(0, code);
        Assert.StartsWith("Phase4Bench Summary", stdout);
        Assert.Contains("utterances=1", stdout);
        Assert.Contains("final_vs_batch_wer_p95_pct=0.00", stdout);

        // A word in the last 60 ms is too short a tail for the streaming pass but not for the batch one.
        TestModels.WriteWav(_temp.File("tone.wav"), TestModels.Tone(silenceSeconds: 0.64, toneSeconds: 0.06)[..11200]);
        // The same manifest now reads the truncated audio; only the gate line is checked here, not
        // the exit code.
        var late = Run("phase4-bench", "--manifest", _temp.File("manifest.jsonl"));
        Assert.Contains("gate_final_vs_batch_wer_p95_le_5pct=False", late.Stdout);

        // Points at a directory that was never created, so loading models fails and the bench
        // exits 1.
        Environment.SetEnvironmentVariable("ICEWHISPER_MODELS_DIR", _temp.File("empty"));
        Assert.Equal(1, Run("phase4-bench", "--manifest", _temp.File("manifest.jsonl")).Code);
    }
}
