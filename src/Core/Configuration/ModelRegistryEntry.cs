using Whisper.net.Ggml;

namespace IceWhisper.Core.Configuration;

/// <summary>One row of the static model registry — maps a user-facing identifier to the engine
/// family and parameters the adapter needs to load it.</summary>
public sealed record ModelRegistryEntry(
    string Id,
    string DisplayName,
    string Description,
    AsrEngineType EngineType,
    long SizeBytes,
    GgmlType? GgmlType = null);
