/*
 * Runs the command-line mode, turning an argument list into an exit code, with text results on
 * stdout and messages on stderr. A first argument of "phase4-bench" hands all remaining arguments
 * to Phase4Bench. Otherwise the first argument is the audio path and the rest are options parsed
 * by Phase4Bench.ParseOptions. The chosen model id selects an engine through CreateEngine, the WAV
 * is loaded as 16 kHz mono floats, and the transcript text is written as one line.
 */
using System.IO;
using IceWhisper.Core.Asr;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.Pipeline;

namespace IceWhisper.Cli;

/// <summary>
/// The exe started with arguments: transcribes one WAV file to stdout, or runs the Phase 4
/// benchmark. Returns 0 on success, 1 when the audio or model cannot be had, 2 on bad usage.
/// </summary>
public static class TranscriptionCli
{
    private const string Usage =
        "Usage: IceWhisper <audio.wav> [--model <id>]\n" +
        "       IceWhisper phase4-bench [--manifest <path>]";

    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        if (args.Length == 0)
        {
            stderr.WriteLine(Usage);
            return 2;
        }

        if (string.Equals(args[0], "phase4-bench", StringComparison.OrdinalIgnoreCase))
        {
            // args[1..] is an empty array when only the subcommand is given.
            return Phase4Bench.Run(args[1..], stdout, stderr);
        }

        Dictionary<string, string> options;
        try
        {
            // Options are parsed before the audio path is checked, so bad options give exit code 2
            // even when the file is also missing.
            options = Phase4Bench.ParseOptions(args[1..]);
        }
        catch (ArgumentException ex)
        {
            stderr.WriteLine(ex.Message);
            stderr.WriteLine(Usage);
            return 2;
        }

        var audioPath = args[0];
        if (!File.Exists(audioPath))
        {
            stderr.WriteLine($"Audio file not found: {audioPath}");
            return 1;
        }

        try
        {
            // With no --model option the default Parakeet id is used.
            var model = ModelManager.ResolveRegistryEntry(options.GetValueOrDefault("--model") ?? ModelManager.DefaultParakeetModelId);
            var engine = CreateEngine(model);
            // The using statement skips disposal when the engine does not implement IDisposable
            // and the cast gives null.
            using (engine as IDisposable)
            {
                stdout.WriteLine(engine.Transcribe(WavFileLoader.LoadMono16kFloat(audioPath)).Text);
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any failure while resolving, loading or transcribing, including a missing Whisper
            // model, ends as exit code 1 with only its message.
            stderr.WriteLine(ex.Message);
            return 1;
        }
    }

    private static IAsrTranscriber CreateEngine(ModelRegistryEntry model)
    {
        // Any engine type other than WhisperNet gets the Parakeet engine.
        if (model.EngineType == AsrEngineType.WhisperNet)
        {
            // ResolveWhisper reads no environment variable itself, so the override is passed here.
            var whisperPaths = ModelPathResolver.ResolveWhisper(model.Id, Environment.GetEnvironmentVariable("ICEWHISPER_MODELS_DIR"))
                ?? throw new FileNotFoundException($"Whisper model is not installed: {model.Id}");
            return new WhisperNetEngine(whisperPaths.ModelFilePath);
        }

        var paths = ModelPathResolver.ResolveParakeet();
        return new ParakeetEngine(paths.EncoderPath, paths.DecoderPath, paths.VocabularyPath);
    }
}
