/*
 * Fetches, verifies and downloads speech-recognition model files. A static registry maps model ids
 * to engine metadata, and ResolveRegistryEntry looks entries up by id. Checksum manifests are
 * loaded over HTTP and parsed from one of two JSON shapes. VerifyInstalledFiles uses them to check
 * files on disk, and DownloadModelsAsync uses them to fetch files. That download path goes file by
 * file through a retry wrapper, which streams each response into a ".download" temp file, resumes
 * it with a Range header when a partial temp exists, moves it into place and can hash it. Whisper
 * models take a separate path: a stream from the GGML downloader or an injected factory is copied
 * to a temp file and moved, and a size floor decides whether an existing file is reused.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;
using Whisper.net.Ggml;

namespace IceWhisper.Core.Configuration;

public sealed record ModelPaths(string EncoderPath, string DecoderPath, string VocabularyPath, string VadModelPath);
public sealed record WhisperModelPaths(string ModelFilePath);

public sealed class ModelManager : IDisposable
{
    /// <summary>
    /// These ids are the keys ResolveRegistryEntry matches and, for Whisper models, the names of
    /// the per-model subfolders DownloadWhisperModelAsync creates.
    /// </summary>
    public const string DefaultParakeetModelId = "parakeet-tdt-0.6b";
    public const string WhisperLargeV3TurboModelId = "whisper-large-v3-turbo";
    public const string WhisperSmallModelId = "whisper-small";
    public const string WhisperBaseModelId = "whisper-base";

    /// <summary>
    /// The three Whisper entries carry a GgmlType, which DownloadWhisperModelAsync requires to
    /// choose the file and stream; the Parakeet entry has none.
    /// </summary>
    public static IReadOnlyList<ModelRegistryEntry> Registry { get; } =
    [
        new(DefaultParakeetModelId, "Parakeet TDT 0.6B", "Fast ONNX CTC model with AI post-formatting.", AsrEngineType.Parakeet, 230_686_720L),
        new(WhisperLargeV3TurboModelId, "Whisper Large V3 Turbo", "Whisper.cpp model with native punctuation.", AsrEngineType.WhisperNet, 849_346_560L, GgmlType.LargeV3Turbo),
        new(WhisperSmallModelId, "Whisper Small", "Smaller Whisper.cpp model with native punctuation.", AsrEngineType.WhisperNet, 157_286_400L, GgmlType.Small),
        new(WhisperBaseModelId, "Whisper Base", "Lightweight Whisper.cpp model with native punctuation.", AsrEngineType.WhisperNet, 52_428_800L, GgmlType.Base),
    ];

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client itself, so Dispose never disposes a client
    /// the caller passed in and still uses.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Source of Whisper model bytes; it defaults to GetWhisperModelStreamAsync, and a caller can
    /// pass another factory so DownloadWhisperModelAsync reads from a different stream.
    /// </summary>
    private readonly Func<GgmlType, QuantizationType, CancellationToken, Task<Stream>> _whisperModelStreamFactory;

    public ModelManager(HttpClient? httpClient = null, Func<GgmlType, QuantizationType, CancellationToken, Task<Stream>>? whisperModelStreamFactory = null)
    {
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient();
        _whisperModelStreamFactory = whisperModelStreamFactory ?? GetWhisperModelStreamAsync;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// The match ignores case, so "Whisper-Base" resolves to the whisper-base entry; an unknown id
    /// throws instead of returning null.
    /// </summary>
    public static ModelRegistryEntry ResolveRegistryEntry(string modelId)
    {
        var entry = Registry.FirstOrDefault(item => string.Equals(item.Id, modelId, StringComparison.OrdinalIgnoreCase));
        return entry ?? throw new InvalidOperationException($"Unknown model id: {modelId}");
    }

    /// <summary>
    /// A blank URL or a non-success HTTP status throws; otherwise the whole body is read as text
    /// and handed to ParseChecksums.
    /// </summary>
    public async Task<IReadOnlyList<ModelFileManifest>> LoadChecksumsAsync(
        string checksumsUrl,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(checksumsUrl))
        {
            throw new ArgumentException("Checksums URL must not be empty.", nameof(checksumsUrl));
        }

        using var response = await _httpClient.GetAsync(checksumsUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ParseChecksums(payload);
    }

    /// <summary>
    /// Accepts an array of manifest objects or an object keyed by file name, whose values are
    /// either a bare hash string or a manifest object. Elements lacking a name or hash are dropped,
    /// any other root kind yields an empty list, and malformed JSON throws from JsonDocument.Parse.
    /// Example: {"a.onnx":"abc"} gives one manifest named "a.onnx" with hash "abc" and no size.
    /// </summary>
    public static IReadOnlyList<ModelFileManifest> ParseChecksums(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var output = new List<ModelFileManifest>();

        if (root.ValueKind == JsonValueKind.Array)
        {
            // Array elements are passed straight to TryGetProperty, which throws for anything that
            // is not a JSON object, so each element must be an object.
            foreach (var item in root.EnumerateArray())
            {
                if (TryParseManifestElement(item, out var manifest))
                {
                    output.Add(manifest);
                }
            }

            return output;
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    // This branch skips the blank-hash check in TryParseManifestElement, so an
                    // empty string is kept as the hash; VerifyFileChecksum then always returns
                    // false for that entry.
                    output.Add(new ModelFileManifest(property.Name, property.Value.GetString() ?? string.Empty));
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.Object &&
                    TryParseManifestElement(property.Value, out var manifest, property.Name))
                {
                    output.Add(manifest);
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Returns false instead of throwing when the file is missing or the expected hash is blank.
    /// The expected value is trimmed and lower-cased, so " ABC12 " compares equal to the computed
    /// "abc12".
    /// </summary>
    public static bool VerifyFileChecksum(string filePath, string expectedSha256)
    {
        if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        using var stream = File.OpenRead(filePath);
        var hashBytes = SHA256.HashData(stream);
        // Convert.ToHexString produces uppercase hex, so both sides are lowered before the ordinal
        // compare.
        var actual = Convert.ToHexString(hashBytes).ToLowerInvariant();
        var expected = expectedSha256.Trim().ToLowerInvariant();
        return string.Equals(actual, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks each manifest in order and stops at the first failure: the path must stay inside the
    /// directory, the file must exist, its size must match when the manifest gives one, and the
    /// hash must match. The size test runs first because it avoids hashing a whole file that is
    /// already known to be wrong. An empty manifest list passes.
    /// </summary>
    public static (bool passed, string? firstFailure) VerifyInstalledFiles(
        string directoryPath,
        IReadOnlyList<ModelFileManifest> manifests)
    {
        foreach (var manifest in manifests)
        {
            if (!TryGetPathInsideDirectory(directoryPath, manifest.FileName, out var fullPath))
            {
                return (false, $"Invalid file name: {manifest.FileName}");
            }

            if (!File.Exists(fullPath))
            {
                return (false, $"Missing file: {manifest.FileName}");
            }

            if (manifest.SizeBytes.HasValue)
            {
                var actualSize = new FileInfo(fullPath).Length;
                if (actualSize != manifest.SizeBytes.Value)
                {
                    return (false, $"File size mismatch for {manifest.FileName}. Expected={manifest.SizeBytes.Value} Actual={actualSize}");
                }
            }

            if (!VerifyFileChecksum(fullPath, manifest.Sha256))
            {
                return (false, $"Checksum mismatch for {manifest.FileName}");
            }
        }

        return (true, null);
    }

    public async Task DownloadModelsAsync(ModelDownloadRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.BaseUrl))
        {
            throw new ArgumentException("BaseUrl must not be empty.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ModelsDirectory))
        {
            throw new ArgumentException("ModelsDirectory must not be empty.", nameof(request));
        }

        // An empty file list is rejected here, so a request always downloads or confirms at least
        // one file.
        if (request.Files.Count == 0)
        {
            throw new ArgumentException("At least one model file is required.", nameof(request));
        }

        Directory.CreateDirectory(request.ModelsDirectory);

        foreach (var file in request.Files)
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            // A name such as "../x.bin" would land outside ModelsDirectory, so the whole request
            // stops before writing anything for that file.
            if (!TryGetPathInsideDirectory(request.ModelsDirectory, file.FileName, out var destinationPath))
            {
                throw new InvalidOperationException($"Model file name resolves outside the models directory: {file.FileName}");
            }

            if (File.Exists(destinationPath))
            {
                // An existing file is kept when verification is off or its hash matches, and
                // progress reports its real length. A mismatching file falls through to a fresh
                // download, which deletes it before moving the new copy in.
                if (!request.VerifyChecksums || VerifyFileChecksum(destinationPath, file.Sha256))
                {
                    request.Progress?.Report(new ModelDownloadProgress(
                        file.FileName,
                        new FileInfo(destinationPath).Length,
                        file.SizeBytes));
                    continue;
                }
            }

            await DownloadSingleFileWithRetryAsync(
                    request.BaseUrl,
                    file,
                    destinationPath,
                    request.VerifyChecksums,
                    Math.Max(1, request.MaxAttemptsPerFile),
                    request.Progress,
                    request.CancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task<string> DownloadWhisperModelAsync(
        ModelRegistryEntry model,
        string modelsDirectory,
        IProgress<ModelDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Parakeet entries are rejected because only Whisper entries map to a GGML stream.
        if (model.EngineType != AsrEngineType.WhisperNet)
        {
            throw new InvalidOperationException($"Model {model.Id} is not a Whisper model.");
        }

        if (model.GgmlType is null)
        {
            throw new InvalidOperationException($"Whisper model {model.Id} is missing GGML type metadata.");
        }

        var modelFolder = Path.Combine(modelsDirectory, model.Id);
        Directory.CreateDirectory(modelFolder);

        // Built from the enum name in lower case, so GgmlType.Base gives "ggml-base.bin" and
        // GgmlType.LargeV3Turbo gives "ggml-largev3turbo.bin" inside the folder named by the model
        // id.
        var expectedFileName = $"ggml-{model.GgmlType.Value.ToString().ToLowerInvariant()}.bin";
        var modelPath = Path.Combine(modelFolder, expectedFileName);

        // This size floor is the only check on an existing Whisper file; no hash is compared. The
        // floor is 10,485,760 bytes, so a 5 MB leftover is deleted and fetched again.
        const long MinimumWhisperModelBytes = 10L * 1024 * 1024; // 10 MB

        if (File.Exists(modelPath))
        {
            var existingSize = new FileInfo(modelPath).Length;
            if (existingSize >= MinimumWhisperModelBytes)
            {
                // Reporting the existing size as both written and total lets progress show the
                // file as complete.
                progress?.Report(new ModelDownloadProgress(expectedFileName, existingSize, existingSize));
                return modelPath;
            }

            // File is too small — likely a corrupted or truncated prior download; delete it and re-download.
            Log.Warning(
                "Whisper model at {Path} is only {Size} bytes (minimum {Minimum}); re-downloading",
                modelPath,
                existingSize,
                MinimumWhisperModelBytes);

            File.Delete(modelPath);
        }

        // Unlike the manifest downloads, this path never resumes: any stale temp file is deleted
        // and the stream is copied from the start.
        var tempPath = modelPath + ".download";
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        long? totalBytes = null;
        long written = 0;
        var movedToDestination = false;
        try
        {
            // The using block closes both the source stream and the temp file before File.Move
            // runs below.
            await using (var modelStream = await _whisperModelStreamFactory(model.GgmlType.Value, QuantizationType.NoQuantization, cancellationToken)
                .ConfigureAwait(false))
            {
                await using var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true);

                // Only a seekable stream exposes a length; otherwise totalBytes stays null and
                // each progress report has an unknown total.
                if (modelStream.CanSeek)
                {
                    totalBytes = modelStream.Length;
                }

                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var read = await modelStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                        .ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    written += read;
                    progress?.Report(new ModelDownloadProgress(expectedFileName, written, totalBytes));
                }

                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            File.Move(tempPath, modelPath, overwrite: true);
            // Set only after the move succeeds, so the finally block deletes the temp file on any
            // failure or cancellation but not after a completed move.
            movedToDestination = true;
        }
        finally
        {
            if (!movedToDestination && File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }

        // When the length was unknown the final report uses the bytes written as the total, so
        // progress reaches 100%.
        progress?.Report(new ModelDownloadProgress(expectedFileName, written, totalBytes ?? written));

        return modelPath;
    }

    /// <summary>
    /// Retries with a linear backoff of 250 ms times the attempt number: with three attempts it
    /// waits 250 ms after the first failure and 500 ms after the second, then wraps the third
    /// error. A partial temp file is kept between attempts, so the next attempt resumes from it.
    /// Task.Delay observes the token, so cancellation during a wait ends the loop with a
    /// cancellation exception.
    /// </summary>
    private async Task DownloadSingleFileWithRetryAsync(
        string baseUrl,
        ModelFileManifest file,
        string destinationPath,
        bool verifyChecksum,
        int maxAttempts,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await DownloadSingleFileAsync(baseUrl, file, destinationPath, verifyChecksum, progress, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                lastError = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                lastError = ex;
                break;
            }
        }

        throw new InvalidOperationException(
            $"Failed downloading {file.FileName} after {maxAttempts} attempts.",
            lastError);
    }

    private async Task DownloadSingleFileAsync(
        string baseUrl,
        ModelFileManifest file,
        string destinationPath,
        bool verifyChecksum,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // EscapeDataString also escapes '/', and trailing slashes are trimmed from the base, so
        // base "x/models/" with "a b.onnx" gives "x/models/a%20b.onnx".
        var escaped = Uri.EscapeDataString(file.FileName);
        var fileUrl = $"{baseUrl.TrimEnd('/')}/{escaped}";
        var tempPath = destinationPath + ".download";
        long resumeOffset = 0;
        // The size of a leftover temp file becomes the resume point: 1,000 bytes on disk sends a
        // Range header asking for byte 1000 onward.
        if (File.Exists(tempPath))
        {
            resumeOffset = new FileInfo(tempPath).Length;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, fileUrl);
        if (resumeOffset > 0)
        {
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeOffset, null);
        }

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A 416 means the stored offset is past the end of the remote file, so the temp file is
        // discarded and the whole file is requested again with no Range header.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(tempPath);
            resumeOffset = 0;
            using var retryRequest = new HttpRequestMessage(HttpMethod.Get, fileUrl);
            using var retryResponse = await _httpClient.SendAsync(
                    retryRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            retryResponse.EnsureSuccessStatusCode();
            await WriteResponseToTempFileAsync(retryResponse, tempPath, file, append: false, existingBytes: 0, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            response.EnsureSuccessStatusCode();

            // Appending happens only on a 206 reply. A 200 reply to a range request carries the
            // full body, so the temp file is recreated from zero and the byte count restarts.
            var append = response.StatusCode == System.Net.HttpStatusCode.PartialContent && resumeOffset > 0;
            var initialBytes = append ? resumeOffset : 0;
            await WriteResponseToTempFileAsync(response, tempPath, file, append, initialBytes, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        // File.Move without overwrite throws when the target exists, so any old copy is deleted
        // first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }
        File.Move(tempPath, destinationPath);

        // The check runs after the move. On a mismatch the file is deleted and the exception goes
        // to the retry wrapper, and the next attempt starts with no temp file to resume.
        if (verifyChecksum && !VerifyFileChecksum(destinationPath, file.Sha256))
        {
            File.Delete(destinationPath);
            throw new InvalidOperationException($"Checksum mismatch for {file.FileName}");
        }
    }

    /// <summary>
    /// The total comes from the manifest size when it has one. Otherwise it comes from
    /// Content-Length, plus the bytes already on disk when appending, because a 206 length counts
    /// only the remaining part. For example, 1,000 bytes on disk and a Content-Length of 4,000 give
    /// a total of 5,000.
    /// </summary>
    private static async Task WriteResponseToTempFileAsync(
        HttpResponseMessage response,
        string tempPath,
        ModelFileManifest file,
        bool append,
        long existingBytes,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        long? total = file.SizeBytes;
        if (total is null && response.Content.Headers.ContentLength is { } contentLength)
        {
            total = append ? existingBytes + contentLength : contentLength;
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var fileStream = new FileStream(
            tempPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 64 * 1024,
            useAsync: true);

        var buffer = new byte[64 * 1024];
        // The count starts at the bytes already on disk, so progress continues from the resume
        // point instead of restarting at zero.
        var written = existingBytes;

        while (true)
        {
            var read = await responseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            written += read;
            progress?.Report(new ModelDownloadProgress(file.FileName, written, total));
        }
    }

    /// <summary>
    /// Looks up case-sensitive keys, preferring "filename" over "fileName", "sha256" over "hash"
    /// and "sizeBytes" over "size", and ignores values of the wrong JSON kind. The name and hash
    /// must be non-blank, while the size is optional. GetInt64 throws for a non-integer size such
    /// as 1.5. When this returns false the manifest is null and must not be used.
    /// </summary>
    private static bool TryParseManifestElement(
        JsonElement element,
        out ModelFileManifest manifest,
        string? defaultFileName = null)
    {
        manifest = null!;

        var fileName = defaultFileName;
        if (element.TryGetProperty("filename", out var filenameProperty) &&
            filenameProperty.ValueKind == JsonValueKind.String)
        {
            fileName = filenameProperty.GetString();
        }
        else if (element.TryGetProperty("fileName", out var fileNameProperty) &&
                 fileNameProperty.ValueKind == JsonValueKind.String)
        {
            fileName = fileNameProperty.GetString();
        }

        string? sha = null;
        if (element.TryGetProperty("sha256", out var shaProperty) &&
            shaProperty.ValueKind == JsonValueKind.String)
        {
            sha = shaProperty.GetString();
        }
        else if (element.TryGetProperty("hash", out var hashProperty) &&
                 hashProperty.ValueKind == JsonValueKind.String)
        {
            sha = hashProperty.GetString();
        }

        long? size = null;
        if (element.TryGetProperty("sizeBytes", out var sizeProperty) &&
            sizeProperty.ValueKind == JsonValueKind.Number)
        {
            size = sizeProperty.GetInt64();
        }
        else if (element.TryGetProperty("size", out var sizeFallbackProperty) &&
                 sizeFallbackProperty.ValueKind == JsonValueKind.Number)
        {
            size = sizeFallbackProperty.GetInt64();
        }

        if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(sha))
        {
            return false;
        }

        manifest = new ModelFileManifest(fileName, sha!, size);
        return true;
    }

    /// <summary>
    /// Resolves the combined path and requires its path relative to the base to point strictly
    /// inside the base. Under base "/m", "sub/a.bin" passes, but "../x.bin", "..", "." and rooted
    /// results such as another drive fail. An empty base directory means the current directory.
    /// </summary>
    private static bool TryGetPathInsideDirectory(string baseDirectory, string fileName, out string fullPath)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
        var relative = Path.GetRelativePath(basePath, fullPath);
        return relative != "." &&
               relative != ".." &&
               !Path.IsPathRooted(relative) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// The default stream factory, which asks Whisper.net's shared GGML downloader for the
    /// requested model type and quantization.
    /// </summary>
    private static Task<Stream> GetWhisperModelStreamAsync(
        GgmlType ggmlType,
        QuantizationType quantizationType,
        CancellationToken cancellationToken)
    {
        return WhisperGgmlDownloader.Default.GetGgmlModelAsync(ggmlType, quantizationType, cancellationToken);
    }
}
