/*
 * Range limits, defaults and clamp helpers for the streaming chunk, left-context and right-context
 * lengths and for the Whisper update interval, all in milliseconds. Presets return fixed triples,
 * and ClampAdvanced applies the three streaming clamps to a settings record.
 */
namespace IceWhisper.Core.Configuration;

public static class StreamingTuning
{
    public const int MinChunkMs = 120;
    public const int MaxChunkMs = 1200;

    public const int MinLeftContextMs = 0;
    public const int MaxLeftContextMs = 6000;

    public const int MinRightContextMs = 0;
    public const int MaxRightContextMs = 600;

    public const int DefaultChunkMs = 320;
    public const int DefaultLeftContextMs = 2000;
    public const int DefaultRightContextMs = 0;

    /// <summary>
    /// Out-of-range values are pinned to the nearest limit: 100 becomes 120 and 1500 becomes 1200.
    /// </summary>
    public static int ClampChunkMs(int value) => Math.Clamp(value, MinChunkMs, MaxChunkMs);

    public static int ClampLeftContextMs(int value) => Math.Clamp(value, MinLeftContextMs, MaxLeftContextMs);

    public static int ClampRightContextMs(int value) => Math.Clamp(value, MinRightContextMs, MaxRightContextMs);

    /// <summary>
    /// Balanced and any unlisted enum value give (320, 2000, 0). Every preset lies inside the
    /// ranges above.
    /// </summary>
    public static (int ChunkMs, int LeftContextMs, int RightContextMs) Preset(StreamingLatencyPreset preset) => preset switch
    {
        StreamingLatencyPreset.LowLatency => (200, 1200, 0),
        StreamingLatencyPreset.Balanced => (DefaultChunkMs, DefaultLeftContextMs, DefaultRightContextMs),
        StreamingLatencyPreset.Accuracy => (480, 3200, 0),
        _ => (DefaultChunkMs, DefaultLeftContextMs, DefaultRightContextMs)
    };

    /// <summary>
    /// Returns a copy made with `with`, so other fields are unchanged. For example, chunk 50, left
    /// 7000 and right -10 become 120, 6000 and 0.
    /// </summary>
    public static AdvancedSettings ClampAdvanced(AdvancedSettings settings) => settings with
    {
        StreamingChunkMs = ClampChunkMs(settings.StreamingChunkMs),
        StreamingLeftContextMs = ClampLeftContextMs(settings.StreamingLeftContextMs),
        StreamingRightContextMs = ClampRightContextMs(settings.StreamingRightContextMs)
    };
}

public static class WhisperTuning
{
    public const int MinUpdateIntervalMs = 400;
    public const int MaxUpdateIntervalMs = 2000;
    public const int DefaultUpdateIntervalMs = 800;

    /// <summary>
    /// For example, 300 becomes 400 and 2500 becomes 2000.
    /// </summary>
    public static int ClampUpdateIntervalMs(int value) =>
        Math.Clamp(value, MinUpdateIntervalMs, MaxUpdateIntervalMs);
}
