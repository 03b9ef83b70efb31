namespace IceWhisper.Core.Configuration;

/// <summary>Input for a model download.</summary>
/// <param name="BaseUrl">Base URL of the remote location holding the model files.</param>
/// <param name="ModelsDirectory">Local directory to download files into.</param>
/// <param name="Files">Manifest of files to download.</param>
/// <param name="VerifyChecksums">When true, downloaded files are checked against the manifest.</param>
/// <param name="MaxAttemptsPerFile">Per-file limit on download attempts, the first one included.</param>
/// <param name="Progress">Optional progress sink.</param>
/// <param name="CancellationToken">Token used to cancel the download.</param>
public sealed record ModelDownloadRequest(
    string BaseUrl,
    string ModelsDirectory,
    IReadOnlyList<ModelFileManifest> Files,
    bool VerifyChecksums = true,
    int MaxAttemptsPerFile = 3,
    IProgress<ModelDownloadProgress>? Progress = null,
    CancellationToken CancellationToken = default);
