/*
 * Immutable records hold the application's settings in four groups plus a schema version, and
 * every group parameter has a default, so new() yields a complete group. The streaming and
 * update-interval defaults are taken from the tuning constants so that the defaults and the
 * clamping ranges come from one source.
 */
namespace IceWhisper.Core.Configuration;

public sealed record AppSettingsSnapshot(
    int SchemaVersion,
    GeneralSettings General,
    ModelSettings Model,
    HotkeySettings Hotkey,
    AdvancedSettings Advanced)
{
    /// <summary>
    /// Built from each group's parameter defaults and tagged with schema version 3.
    /// </summary>
    public static AppSettingsSnapshot Default { get; } = new(
        SchemaVersion: 3,
        General: new(),
        Model: new(),
        Hotkey: new(),
        Advanced: new());
}

public sealed record GeneralSettings(
    bool LaunchAtLogin = false,
    bool SoundEffectsEnabled = true,
    string DictationMode = "PushToTalk",
    string OverlayPosition = "Top");

public sealed record ModelSettings(
    string ModelVariant = "Parakeet TDT 0.6B v2",
    string Language = "English",
    double SpeedAccuracyBias = 70,
    string SelectedModelId = "parakeet-tdt-0.6b",
    int WhisperUpdateIntervalMs = WhisperTuning.DefaultUpdateIntervalMs);

public sealed record HotkeySettings(
    string Gesture = "Shift+Caps",
    bool ToggleMode = false);

/// <summary>
/// Nothing bounds these values here; StreamingTuning.ClampAdvanced bounds the three streaming
/// fields, and VadSensitivity is left as given.
/// </summary>
public sealed record AdvancedSettings(
    double VadSensitivity = 0.5,
    int StreamingChunkMs = StreamingTuning.DefaultChunkMs,
    int StreamingLeftContextMs = StreamingTuning.DefaultLeftContextMs,
    int StreamingRightContextMs = StreamingTuning.DefaultRightContextMs,
    bool DebugLoggingEnabled = false,
    string? DefaultInputDeviceId = null);
