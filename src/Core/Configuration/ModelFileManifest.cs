namespace IceWhisper.Core.Configuration;

/// <summary>
/// One model file as the checksum manifest lists it; SizeBytes is checked only when known.
/// </summary>
public sealed record ModelFileManifest(string FileName, string Sha256, long? SizeBytes = null);

/// <summary>
/// TotalBytes is null when the server does not say how large the file is.
/// </summary>
public sealed record ModelDownloadProgress(string FileName, long BytesReceived, long? TotalBytes);
