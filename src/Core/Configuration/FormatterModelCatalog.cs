/*
 * Describes downloadable formatter models: a repository at a pinned revision, required files with
 * optional SHA-256 and minimum size, and per-file download progress.
 */
namespace IceWhisper.Core.Configuration;

public sealed record FormatterModelInfo(
    string Id,
    string DisplayName,
    long ApproxSizeBytes,
    string HuggingFaceRepo,
    string PinnedRevision,
    IReadOnlyList<FormatterModelFile> RequiredFiles);

public sealed record FormatterModelFile(
    string RemotePath,
    string LocalName,
    string? ExpectedSha256 = null,
    long MinimumSizeBytes = 1);

public sealed record FormatterModelDownloadProgress(string FileName, long BytesReceived, long? TotalBytes);
