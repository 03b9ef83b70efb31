/*
 * Three streaming presets: low latency, balanced, and accuracy, in that order.
 */
namespace IceWhisper.Core.Configuration;

public enum StreamingLatencyPreset
{
    LowLatency,
    Balanced,
    Accuracy
}
