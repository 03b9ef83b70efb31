/*
 * Finds model files on disk by probing ordered lists of directories for ordered lists of file
 * names. The encoder and decoder must come from one directory, the first that holds both. The
 * vocabulary and VAD files are located separately and may also come from Resources folders. A
 * single-file model is instead picked from a per-model folder and reported as null when absent.
 */
namespace IceWhisper.Core.Configuration;

public static class ModelPathResolver
{
    /// <summary>
    /// Within one directory, earlier names win; across directories, the encoder and decoder search
    /// lets directory order outrank name order.
    /// </summary>
    private static readonly string[] EncoderCandidates =
    [
        "encoder-parakeet-tdt-0.6b-v2.onnx",
        "encoder.onnx"
    ];

    private static readonly string[] DecoderCandidates =
    [
        "decoder_joint-parakeet-tdt-0.6b-v2.onnx",
        "decoder.onnx"
    ];

    private static readonly string[] VocabularyCandidates =
    [
        "parakeet_vocab_1024.json",
        "vocabulary.txt"
    ];

    private static readonly string[] VadCandidates =
    [
        "silero_vad.onnx",
        "silero_vad_v5.onnx"
    ];

    public static string LocalAppDataModelsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IceWhisper", "Models");

    public static ModelPaths Resolve(string? modelsDirOverride = null, string? workingDirectoryOverride = null)
        => ResolveParakeet(modelsDirOverride, workingDirectoryOverride);

    /// <summary>Resolve Parakeet ONNX model paths (folder-based).</summary>
    public static ModelPaths ResolveParakeet(string? modelsDirOverride = null, string? workingDirectoryOverride = null)
    {
        var modelFolder = FindCoherentModelDirectory(BuildModelCandidateDirectories(modelsDirOverride, workingDirectoryOverride));
        var encoder = FindFirstInDirectory(modelFolder, EncoderCandidates)
            ?? throw new FileNotFoundException($"Encoder model not found in resolved model directory: {modelFolder}");
        var decoder = FindFirstInDirectory(modelFolder, DecoderCandidates)
            ?? throw new FileNotFoundException($"Decoder model not found in resolved model directory: {modelFolder}");
        // Here every directory is tried for the first name before the second, so name order
        // outranks directory order, and either file may come from a different folder than the
        // encoder.
        var vocabulary = FindFirstAvailableModel(VocabularyCandidates, searchResources: true, modelsDirOverride, workingDirectoryOverride);
        var vad = FindFirstAvailableModel(VadCandidates, searchResources: true, modelsDirOverride, workingDirectoryOverride);

        return new ModelPaths(encoder, decoder, vocabulary, vad);
    }

    /// <summary>Resolve Whisper GGML model path from {modelsDir}/{modelId}/ dir.</summary>
    public static WhisperModelPaths? ResolveWhisper(string modelId, string? modelsDirOverride = null)
    {
        // A missing folder or the absence of any `ggml-*.bin` file gives null rather than an
        // exception.
        var baseDir = string.IsNullOrWhiteSpace(modelsDirOverride) ? LocalAppDataModelsDir : modelsDirOverride;
        var dir = Path.Combine(baseDir, modelId);
        if (!Directory.Exists(dir))
            return null;
        var ggmlFiles = Directory.GetFiles(dir, "ggml-*.bin", SearchOption.TopDirectoryOnly);
        if (ggmlFiles.Length == 0)
            return null;
        // Picks the largest matching file, e.g. files of 100 MB and 500 MB give the 500 MB one;
        // ties keep the order GetFiles returned.
        var ggmlPath = ggmlFiles.OrderByDescending(path => new FileInfo(path).Length).First();
        return new WhisperModelPaths(ggmlPath);
    }

    public static string FindFirstAvailableModel(
        string[] names,
        bool searchResources = false,
        string? modelsDirOverride = null,
        string? workingDirectoryOverride = null)
    {
        foreach (var name in names)
        {
            var match = FindModel(name, searchResources, modelsDirOverride, workingDirectoryOverride);
            if (match is not null)
            {
                return match;
            }
        }

        // Reached only when no name exists in any searched directory.
        throw new FileNotFoundException($"Model not found. Tried: {string.Join(", ", names)}");
    }

    public static string? FindModel(
        string name,
        bool searchResources = false,
        string? modelsDirOverride = null,
        string? workingDirectoryOverride = null)
    {
        var dirs = BuildModelCandidateDirectories(modelsDirOverride, workingDirectoryOverride);

        // Resources folders are appended after all standard directories, so they act only as a
        // fallback.
        if (searchResources)
        {
            var baseDir = ResolveWorkingDirectory(workingDirectoryOverride);
            dirs.Add(Path.Combine(baseDir, "Resources"));
            dirs.Add(Path.Combine(baseDir, "..", "Resources"));
            dirs.Add(Path.Combine(baseDir, "..", "..", "Resources"));
        }

        foreach (var dir in dirs)
        {
            var path = Path.Combine(dir, name);
            // File.Exists returns false for a path under a missing directory, so nonexistent
            // candidates are simply passed over.
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private static List<string> BuildModelCandidateDirectories(string? modelsDirOverride, string? workingDirectoryOverride)
    {
        var dirs = new List<string>();

        // An explicit override replaces both the environment variable and the local app data
        // folder, while the working directory and its export paths are always added after them.
        if (!string.IsNullOrWhiteSpace(modelsDirOverride))
        {
            dirs.Add(modelsDirOverride);
        }
        else
        {
            var envModelsDir = Environment.GetEnvironmentVariable("ICEWHISPER_MODELS_DIR");
            if (!string.IsNullOrWhiteSpace(envModelsDir))
            {
                dirs.Add(envModelsDir);
            }
            dirs.Add(LocalAppDataModelsDir);
        }

        var workingDir = ResolveWorkingDirectory(workingDirectoryOverride);
        dirs.Add(workingDir);
        // The export path is probed relative to the working directory and to up to two levels
        // above it.
        dirs.Add(Path.Combine(workingDir, "phase1", "exported_models", "parakeet-tdt-0.6b-v2"));
        dirs.Add(Path.Combine(workingDir, "..", "phase1", "exported_models", "parakeet-tdt-0.6b-v2"));
        dirs.Add(Path.Combine(workingDir, "..", "..", "phase1", "exported_models", "parakeet-tdt-0.6b-v2"));
        return dirs;
    }

    private static string ResolveWorkingDirectory(string? workingDirectoryOverride)
    {
        return string.IsNullOrWhiteSpace(workingDirectoryOverride)
            ? Directory.GetCurrentDirectory()
            : workingDirectoryOverride;
    }

    /// <summary>
    /// Returns the first candidate directory that contains both an encoder and decoder model.
    /// Mixing encoder/decoder from different Parakeet variants is not supported (different hidden dims, vocab sizes).
    /// </summary>
    private static string FindCoherentModelDirectory(IEnumerable<string> directories)
    {
        // Missing directories are skipped rather than treated as errors.
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            var hasEncoder = FindFirstInDirectory(directory, EncoderCandidates) is not null;
            var hasDecoder = FindFirstInDirectory(directory, DecoderCandidates) is not null;
            if (hasEncoder && hasDecoder)
            {
                return directory;
            }
        }

        throw new FileNotFoundException(
            $"Model pair not found in a single directory. Encoder candidates: {string.Join(", ", EncoderCandidates)}. Decoder candidates: {string.Join(", ", DecoderCandidates)}");
    }

    private static string? FindFirstInDirectory(string directory, IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
