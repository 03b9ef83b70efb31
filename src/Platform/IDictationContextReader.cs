namespace IceWhisper.Platform;

/// <summary>
/// Captures the context in which a dictation recording session started.
/// Implementations must never perform network calls.
/// </summary>
public interface IDictationContextReader
{
    /// <summary>
    /// Returns synchronously, so any work runs on the caller's thread.
    /// </summary>
    DictationContext ReadContext();
}
