namespace IceWhisper.Core.Audio;

/// <summary>
/// Categorised audio-capture failure modes surfaced by the capture service.
/// </summary>
public enum AudioCaptureError
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so reordering renumbers them.
    /// </summary>
    DeviceNotFound,
    NoInputDeviceAvailable,
    DeviceInitializationFailed,
    PermissionDenied,
    StartFailed,
    CaptureStoppedUnexpectedly
}
