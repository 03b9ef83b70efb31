/*
 * Snapshot of audio capture state, including how many raw bytes arrived and how many were nonzero.
 */
namespace IceWhisper.Core.Audio;

public sealed record AudioCaptureDiagnostics(
    string ActiveDeviceId,
    string InputWaveFormat,
    int DataCallbacks,
    long RawBytesTotal,
    long RawBytesNonZero,
    double RawBytesNonZeroRatio);
