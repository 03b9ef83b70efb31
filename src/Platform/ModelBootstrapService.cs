/*
 * Prepares the speech models: bundled resource files are copied into the models folder, Parakeet
 * and Whisper files are resolved through ModelPathResolver and checked, and downloads go through a
 * new ModelManager on each call. The base URL comes from the constructor argument, else a
 * non-blank environment variable, else the built-in default. Checksum validation relies on the
 * manifest that DownloadParakeetModelsAsync writes as its last step, so files installed without
 * that manifest are checked only for being non-empty.
 */
using System.Text.Json;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.Helpers;

namespace IceWhisper.Platform;

/// <summary>
/// First-run model setup: copies bundled assets, checks the installed models, and downloads them.
/// Parakeet files come from a base URL holding a checksum manifest and the files it lists; the
/// manifest is kept in the models folder so later checks can verify the files against it.
/// </summary>
public sealed class ModelBootstrapService
{
    public const string DefaultModelBaseUrl = "https://github.com/peldemex/icewhisper/releases/download/models-v1";
    public const string ModelBaseUrlEnvironmentVariable = "ICEWHISPER_MODEL_BASE_URL";
    public const string ManifestFileName = "checksums.json";

    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Kept apart from _modelsDirectory because ResolveParakeet receives the caller's value, null
    /// included, while the other members need a concrete folder.
    /// </summary>
    private readonly string? _modelsDirectoryOverride;
    private readonly string _modelsDirectory;
    private readonly string _baseUrl;
    /// <summary>
    /// May be null; it is passed as is to each ModelManager created below.
    /// </summary>
    private readonly HttpClient? _httpClient;

    public ModelBootstrapService(Serilog.ILogger logger, string? modelsDirectory = null, string? baseUrl = null, HttpClient? httpClient = null)
    {
        _logger = logger;
        _modelsDirectoryOverride = modelsDirectory;
        _modelsDirectory = modelsDirectory ?? ModelPathResolver.LocalAppDataModelsDir;
        var environmentBaseUrl = Environment.GetEnvironmentVariable(ModelBaseUrlEnvironmentVariable);
        // An explicit argument wins; an unset or blank environment variable falls through to the
        // default.
        _baseUrl = baseUrl ?? (string.IsNullOrWhiteSpace(environmentBaseUrl) ? DefaultModelBaseUrl : environmentBaseUrl);
        _httpClient = httpClient;
    }

    /// <summary>
    /// Copies each file in the app's Resources folder into the models folder unless it is there
    /// already. A file that cannot be copied is logged and skipped.
    /// </summary>
    public void EnsureBundledAssetsInModelsDirectory()
    {
        var resourcesDirectory = Path.Combine(AppContext.BaseDirectory, "Resources");
        if (!Directory.Exists(resourcesDirectory))
        {
            return;
        }

        // The models folder is created only when a Resources folder exists.
        Directory.CreateDirectory(_modelsDirectory);
        foreach (var source in Directory.GetFiles(resourcesDirectory))
        {
            var destination = Path.Combine(_modelsDirectory, Path.GetFileName(source));
            // An existing file is never overwritten, so a copy already in the models folder under
            // the same name is kept.
            if (File.Exists(destination))
            {
                continue;
            }

            try
            {
                File.Copy(source, destination);
                _logger.Information("Copied bundled asset {Source} to {Destination}", source, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning(ex, "Failed to copy bundled asset {Source} to {Destination}", source, destination);
            }
        }
    }

    /// <summary>
    /// Resolves the Parakeet files and checks that none is empty; a file in the models folder that
    /// the saved manifest lists must also match its size and checksum.
    /// </summary>
    public bool TryResolveAndValidate(out ModelPaths? paths, out string? error)
    {
        paths = null;
        try
        {
            var resolved = ModelPathResolver.ResolveParakeet(_modelsDirectoryOverride);
            var manifestPath = Path.Combine(_modelsDirectory, ManifestFileName);
            // Without a saved manifest the list is empty, and only the emptiness check below
            // applies.
            var manifest = File.Exists(manifestPath)
                ? ModelManager.ParseChecksums(File.ReadAllText(manifestPath))
                : [];

            foreach (var path in new[] { resolved.EncoderPath, resolved.DecoderPath, resolved.VocabularyPath, resolved.VadModelPath })
            {
                var fullPath = Path.GetFullPath(path);
                // A missing file makes Length throw FileNotFoundException, an IOException, which
                // the catch below turns into a false result with the message as the error.
                if (new FileInfo(fullPath).Length == 0)
                {
                    error = $"Model file is empty: {fullPath}";
                    return false;
                }

                // Each manifest name is resolved against the models folder and compared
                // case-insensitively as a full path, so a file resolved outside that folder
                // matches no entry and gets no checksum check.
                var entry = manifest.FirstOrDefault(item => string.Equals(
                    Path.GetFullPath(Path.Combine(_modelsDirectory, item.FileName)), fullPath, StringComparison.OrdinalIgnoreCase));
                if (entry is not null)
                {
                    // Only the matching entry is verified, so manifest entries for files the
                    // resolver does not return are not checked here.
                    var (passed, failure) = ModelManager.VerifyInstalledFiles(_modelsDirectory, [entry]);
                    if (!passed)
                    {
                        error = failure;
                        return false;
                    }
                }
            }

            paths = resolved;
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors become a false result; any other exception
            // propagates to the caller.
            error = ex.Message;
            _logger.Warning("Parakeet model validation failed: {Error}", error);
            return false;
        }
    }

    public bool TryValidateWhisperModel(string modelId, out string? modelPath, out string? error)
    {
        modelPath = null;
        ModelRegistryEntry entry;
        try
        {
            entry = ModelManager.ResolveRegistryEntry(modelId);
        }
        catch (InvalidOperationException ex)
        {
            error = ex.Message;
            return false;
        }

        // A known id belonging to another engine type is rejected before any file lookup.
        if (entry.EngineType != AsrEngineType.WhisperNet)
        {
            error = $"Model {entry.Id} is not a Whisper model.";
            return false;
        }

        var resolved = ModelPathResolver.ResolveWhisper(entry.Id, _modelsDirectory);
        if (resolved is null)
        {
            error = $"Whisper model {entry.Id} is not downloaded.";
            return false;
        }

        if (new FileInfo(resolved.ModelFilePath).Length == 0)
        {
            error = $"Model file is empty: {resolved.ModelFilePath}";
            return false;
        }

        modelPath = resolved.ModelFilePath;
        error = null;
        return true;
    }

    /// <summary>
    /// Loads the manifest from the base URL, downloads the files it lists (resuming partial
    /// downloads, retrying, verifying checksums), then saves the manifest beside them.
    /// </summary>
    public async Task DownloadParakeetModelsAsync(IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // The manager is disposed when the method returns; the HttpClient given to the
        // constructor, if any, is handed to it.
        using var manager = new ModelManager(_httpClient);
        // Trailing slashes are trimmed so a base ending in "/" still yields exactly one slash
        // before checksums.json.
        var manifestUrl = $"{_baseUrl.TrimEnd('/')}/{ManifestFileName}";
        _logger.Information("Downloading Parakeet models from {BaseUrl} into {ModelsDirectory}", _baseUrl, _modelsDirectory);
        var files = await manager.LoadChecksumsAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
        await manager.DownloadModelsAsync(new ModelDownloadRequest(
                _baseUrl,
                _modelsDirectory,
                files,
                Progress: progress,
                CancellationToken: cancellationToken))
            .ConfigureAwait(false);
        // Written atomically and only after every download has succeeded, so an exception above
        // leaves any earlier manifest in place and no new one.
        AtomicFileWriter.Write(Path.Combine(_modelsDirectory, ManifestFileName), JsonSerializer.Serialize(files, JsonSerializerOptions.Web));
    }

    public async Task DownloadWhisperModelAsync(string modelId, IProgress<ModelDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // No manifest is written for Whisper, and TryValidateWhisperModel checks only that the
        // file resolves and is not empty.
        using var manager = new ModelManager(_httpClient);
        var modelPath = await manager.DownloadWhisperModelAsync(
                ModelManager.ResolveRegistryEntry(modelId),
                _modelsDirectory,
                progress,
                cancellationToken)
            .ConfigureAwait(false);
        _logger.Information("Whisper model {ModelId} is at {ModelPath}", modelId, modelPath);
    }
}
