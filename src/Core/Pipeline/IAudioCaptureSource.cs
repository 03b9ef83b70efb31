/*
 * Capture source that pushes AudioChunk values to a settable OnAudioChunk callback. StopCapture
 * returns a float array.
 */
using IceWhisper.Core.Models;

namespace IceWhisper.Core.Pipeline;

public interface IAudioCaptureSource
{
    Action<AudioChunk>? OnAudioChunk { get; set; }

    void StartCapture(string? deviceId = null);

    float[] StopCapture();
}
