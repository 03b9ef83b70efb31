namespace IceWhisper.Platform;

/// <summary>
/// Held by the tray host; no member of it is used yet.
/// </summary>
public sealed class CaretPositionService
{
}
