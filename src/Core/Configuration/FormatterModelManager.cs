/*
 * Keeps a catalog of formatter models and manages their files under one models directory.
 * IsModelAvailable checks that each required file exists and meets its size floor, with no network
 * use. DownloadModelAsync fetches each file from Hugging Face at the entry's pinned revision and
 * checks its size and any SHA-256 in a staging folder. Only then does it swap that folder in for
 * the model folder. DeleteModel removes a model folder, and Dispose disposes the HttpClient only
 * when the manager created it.
 */
using System.Net.Http;

namespace IceWhisper.Core.Configuration;

/// <summary>
/// Downloads, checks and deletes the on-device formatter models. Each model lives in its own
/// folder, {modelsDirectory}/{model id}, in the ONNX Runtime GenAI layout.
/// </summary>
public sealed class FormatterModelManager : IDisposable
{
    /// <summary>
    /// Catalog ids are matched ordinally, so this value must keep exactly the case used by the
    /// first entry.
    /// </summary>
    public const string DefaultModelId = "phi-3-mini-4k-instruct-int4-cpu";

    /// <summary>The int4 CPU build's folder inside each Phi-3 repository.</summary>
    private const string CpuInt4Folder = "cpu_and_mobile/cpu-int4-rtn-block-32-acc-level-4/";

    /// <summary>
    /// Int4 CPU builds of instruction models published by their makers in the ONNX Runtime GenAI
    /// format, each pinned to one commit. Size floors sit below the published sizes, so an error
    /// page or an LFS pointer saved in place of a file never counts as installed.
    /// </summary>
    public static IReadOnlyList<FormatterModelInfo> AvailableModels { get; } =
    [
        new(
            DefaultModelId,
            "Phi-3 Mini 4K Instruct (int4 CPU)",
            2_725_000_000L,
            "microsoft/Phi-3-mini-4k-instruct-onnx",
            "24fd626412942b0bcd8f16393ef10b69cfc2d162",
            [
                new(CpuInt4Folder + "genai_config.json", "genai_config.json", MinimumSizeBytes: 1_000),
                new(CpuInt4Folder + "phi3-mini-4k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx",
                    "phi3-mini-4k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx", MinimumSizeBytes: 200_000),
                new(CpuInt4Folder + "phi3-mini-4k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx.data",
                    "phi3-mini-4k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx.data",
                    "5db30ce699aee1123cf9045742488db5928006fa618a42cb3c0840322a85ad0f", 2_500_000_000),
                new(CpuInt4Folder + "tokenizer.json", "tokenizer.json", MinimumSizeBytes: 1_000_000),
                new(CpuInt4Folder + "tokenizer.model", "tokenizer.model", MinimumSizeBytes: 400_000),
                new(CpuInt4Folder + "tokenizer_config.json", "tokenizer_config.json", MinimumSizeBytes: 1_000),
                new(CpuInt4Folder + "special_tokens_map.json", "special_tokens_map.json", MinimumSizeBytes: 100),
                new(CpuInt4Folder + "added_tokens.json", "added_tokens.json", MinimumSizeBytes: 100),
            ]),
        new(
            "phi-3-mini-128k-instruct-int4-cpu",
            "Phi-3 Mini 128K Instruct (int4 CPU)",
            2_780_000_000L,
            "microsoft/Phi-3-mini-128k-instruct-onnx",
            "6972838ce4fa9418c85426b0af6b463cdb4d95a0",
            [
                new(CpuInt4Folder + "genai_config.json", "genai_config.json", MinimumSizeBytes: 1_000),
                new(CpuInt4Folder + "phi3-mini-128k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx",
                    "phi3-mini-128k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx", MinimumSizeBytes: 50_000_000),
                new(CpuInt4Folder + "phi3-mini-128k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx.data",
                    "phi3-mini-128k-instruct-cpu-int4-rtn-block-32-acc-level-4.onnx.data", MinimumSizeBytes: 2_500_000_000),
                new(CpuInt4Folder + "tokenizer.json", "tokenizer.json", MinimumSizeBytes: 1_000_000),
                new(CpuInt4Folder + "tokenizer.model", "tokenizer.model", MinimumSizeBytes: 400_000),
                new(CpuInt4Folder + "tokenizer_config.json", "tokenizer_config.json", MinimumSizeBytes: 1_000),
                new(CpuInt4Folder + "special_tokens_map.json", "special_tokens_map.json", MinimumSizeBytes: 100),
                new(CpuInt4Folder + "added_tokens.json", "added_tokens.json", MinimumSizeBytes: 100),
            ]),
    ];

    /// <summary>
    /// Root under which each model gets a subfolder named by its catalog id.
    /// </summary>
    private readonly string _modelsDirectory;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client itself; a client passed in stays the
    /// caller's to dispose.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// The catalog every lookup searches; FindModel returns the first entry whose id matches.
    /// </summary>
    private readonly IReadOnlyList<FormatterModelInfo> _models;

    /// <summary>
    /// The client and the catalog can be replaced so callers can serve model files without network
    /// access; by default the built-in catalog is fetched from Hugging Face.
    /// </summary>
    public FormatterModelManager(string modelsDirectory, HttpClient? httpClient = null, IReadOnlyList<FormatterModelInfo>? models = null)
    {
        _modelsDirectory = modelsDirectory;
        // Ownership is decided from the argument before the fallback client is made.
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient();
        // Without a catalog argument the built-in AvailableModels list is used.
        _models = models ?? AvailableModels;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// False for an unknown id, so a stale id in the settings never throws here.
    /// </summary>
    public bool IsModelAvailable(string modelId)
    {
        // Checking FindModel first keeps ModelDirectory, which throws for an unknown id, from
        // being reached.
        var model = FindModel(modelId);
        if (model is null)
        {
            return false;
        }

        var directory = ModelDirectory(modelId);
        // All is true only when every required file passes; an entry with no required files counts
        // as available.
        return model.RequiredFiles.All(file =>
        {
            var path = Path.Combine(directory, file.LocalName);
            // Only existence and the size floor are checked here, not the SHA-256; a file exactly
            // at its floor passes because the comparison is >=.
            return File.Exists(path) && new FileInfo(path).Length >= file.MinimumSizeBytes;
        });
    }

    /// <summary>
    /// Uses the catalog entry's id rather than the argument; an unknown id throws
    /// InvalidOperationException.
    /// </summary>
    public string ModelDirectory(string modelId)
        => Path.Combine(_modelsDirectory, ResolveModel(modelId).Id);

    /// <summary>
    /// Every file goes into a staging folder beside the model folder and is checked there; only a
    /// complete, checked set replaces the model folder. A cancelled or failed download deletes the
    /// staging folder and leaves any installed copy as it was.
    /// </summary>
    public async Task DownloadModelAsync(
        string modelId,
        IProgress<FormatterModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var model = ResolveModel(modelId);
        var directory = ModelDirectory(modelId);
        // The staging folder is the model folder's path plus ".download", e.g.
        // {modelsDirectory}/phi-3-mini-4k-instruct-int4-cpu.download, so the final Move stays
        // within the same parent folder.
        var stagingDirectory = directory + ".download";
        // Leftovers from an earlier interrupted download are removed so no stale file is reused or
        // counted.
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(stagingDirectory);
        // Set only after the Move succeeds; the finally block uses it to tell a finished install
        // from one that stopped part way.
        var installed = false;
        try
        {
            foreach (var file in model.RequiredFiles)
            {
                // Cancellation is checked between files; within a file, the token is passed to the
                // HTTP and stream calls.
                cancellationToken.ThrowIfCancellationRequested();
                // Each file comes from the model's Hugging Face repository at its pinned revision,
                // so the fetched bytes do not change when the repository moves on.
                var url = $"https://huggingface.co/{model.HuggingFaceRepo}/resolve/{model.PinnedRevision}/{file.RemotePath}";
                var path = Path.Combine(stagingDirectory, file.LocalName);
                await DownloadFileAsync(url, path, file.LocalName, progress, cancellationToken).ConfigureAwait(false);

                // The size floor is checked right after each file lands, so a bad file stops the
                // run before later files are fetched.
                var size = new FileInfo(path).Length;
                if (size < file.MinimumSizeBytes)
                {
                    throw new InvalidOperationException(
                        $"{file.LocalName} is {size} bytes, below the expected minimum of {file.MinimumSizeBytes}.");
                }

                // Only files with ExpectedSha256 are hashed; in the built-in catalog that is only
                // the default model's .onnx.data file.
                if (file.ExpectedSha256 is not null && !ModelManager.VerifyFileChecksum(path, file.ExpectedSha256))
                {
                    throw new InvalidOperationException($"Checksum mismatch for {file.LocalName}");
                }
            }

            // The old folder is deleted only after every new file has passed its checks.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }

            Directory.Move(stagingDirectory, directory);
            installed = true;
        }
        finally
        {
            // On any exception or cancellation the staging folder is removed, and the exception
            // still propagates to the caller.
            if (!installed && Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// An unknown id throws through ModelDirectory; a model that is not installed is a no-op.
    /// </summary>
    public void DeleteModel(string modelId)
    {
        var directory = ModelDirectory(modelId);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private async Task DownloadFileAsync(
        string url,
        string path,
        string fileName,
        IProgress<FormatterModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk in
        // chunks instead of being held in memory first.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException before any file is created.
        response.EnsureSuccessStatusCode();
        // Null when the server sends no Content-Length; it is passed through unchanged in each
        // progress report.
        var total = response.Content.Headers.ContentLength;

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // FileMode.Create truncates any existing file at the path.
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true);
        var buffer = new byte[64 * 1024];
        long written = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            // A read of zero bytes marks the end of the body.
            if (read <= 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            written += read;
            // written counts bytes for this file only and starts from zero for the next file; e.g.
            // reads of 65,536 then 10,000 bytes report 65,536 then 75,536.
            progress?.Report(new FormatterModelDownloadProgress(fileName, written, total));
        }
    }

    /// <summary>
    /// Ordinal comparison makes ids case-sensitive, so an id that differs only in letter case is
    /// unknown.
    /// </summary>
    private FormatterModelInfo? FindModel(string modelId)
        => _models.FirstOrDefault(model => string.Equals(model.Id, modelId, StringComparison.Ordinal));

    private FormatterModelInfo ResolveModel(string modelId)
        => FindModel(modelId) ?? throw new InvalidOperationException($"Unknown formatter model id: {modelId}");
}
