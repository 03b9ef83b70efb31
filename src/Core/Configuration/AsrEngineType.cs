namespace IceWhisper.Core.Configuration;

/// <summary>
/// Identifies the speech recognition engine used for transcription.
/// </summary>
public enum AsrEngineType
{
    /// <summary>Parakeet TDT ONNX runtime.</summary>
    Parakeet,
    /// <summary>Whisper.net-based runtime behind the <c>IAsrTranscriber</c> abstraction.</summary>
    WhisperNet,
}
