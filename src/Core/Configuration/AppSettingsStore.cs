/*
 * Persists an application settings snapshot as indented JSON at one path, with every load and save
 * serialized through a single lock. Load hands AtomicFileWriter.Read a parser and the default
 * snapshot, and the parser normalizes whatever it reads. Save stamps schema version 3 and writes
 * through AtomicFileWriter. ImportJson parses a byte payload, normalizes it, saves it and then
 * reloads it from disk.
 */
using System.IO;
using System.Text.Json;
using IceWhisper.Core.Helpers;

namespace IceWhisper.Core.Configuration;

public sealed class AppSettingsStore
{
    /// <summary>
    /// Case-insensitive matching lets files whose keys differ only in casing still bind to the
    /// records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _storagePath;
    /// <summary>
    /// Load and Save each take this lock separately, so a save from another thread can land between
    /// ImportJson's Save and its Load.
    /// </summary>
    private readonly object _gate = new();

    public AppSettingsStore(string storagePath)
    {
        _storagePath = storagePath;
    }

    public AppSettingsSnapshot Load()
    {
        lock (_gate)
        {
            return AtomicFileWriter.Read(_storagePath, LoadFromPath, AppSettingsSnapshot.Default, "app settings");
        }
    }

    public void Save(AppSettingsSnapshot snapshot)
    {
        lock (_gate)
        {
            // The version is forced to 3 so a later Normalize of this file skips the legacy hotkey
            // migration.
            var normalized = snapshot with { SchemaVersion = 3 };
            var json = JsonSerializer.Serialize(normalized, JsonOptions);
            AtomicFileWriter.Write(_storagePath, json);
        }
    }

    /// <summary>
    /// Export goes through Load, so it reflects the normalized file on disk.
    /// </summary>
    public byte[] ExportJson() => JsonSerializer.SerializeToUtf8Bytes(Load(), JsonOptions);

    public AppSettingsSnapshot ImportJson(byte[] payload)
    {
        if (payload is null || payload.Length == 0)
        {
            throw new InvalidOperationException("Settings payload is empty.");
        }

        var document = JsonSerializer.Deserialize<AppSettingsDocument>(payload, JsonOptions)
            ?? throw new InvalidOperationException("Invalid settings payload.");

        var normalized = Normalize(document);
        Save(normalized);
        return Load();
    }

    private static AppSettingsSnapshot LoadFromPath(string path)
    {
        var raw = File.ReadAllText(path);
        var document = JsonSerializer.Deserialize<AppSettingsDocument>(raw, JsonOptions);
        // A JSON literal null deserializes to null, which yields the default snapshot.
        if (document is null)
        {
            return AppSettingsSnapshot.Default;
        }

        return Normalize(document);
    }

    private static AppSettingsSnapshot Normalize(AppSettingsDocument document)
    {
        var defaultSnapshot = AppSettingsSnapshot.Default;
        var model = NormalizeModel(document.Model ?? defaultSnapshot.Model);
        var advanced = StreamingTuning.ClampAdvanced(document.Advanced ?? defaultSnapshot.Advanced);
        // A missing version counts as 0, so files that predate versioning still get migrated.
        var schemaVersion = document.SchemaVersion ?? 0;

        var hotkey = document.Hotkey ?? defaultSnapshot.Hotkey;
        // For example, version 1 with "ctrl+caps" becomes "Shift+Caps", while a version 2 file
        // keeps Ctrl+Caps.
        if (schemaVersion < 2 && string.Equals(hotkey.Gesture, "Ctrl+Caps", StringComparison.OrdinalIgnoreCase))
        {
            hotkey = hotkey with { Gesture = "Shift+Caps" };
        }

        return new AppSettingsSnapshot(
            3,
            document.General ?? defaultSnapshot.General,
            model,
            hotkey,
            advanced);
    }

    private static ModelSettings NormalizeModel(ModelSettings model)
    {
        var selectedModelId = string.IsNullOrWhiteSpace(model.SelectedModelId)
            ? "parakeet-tdt-0.6b"
            : model.SelectedModelId;

        return model with
        {
            SelectedModelId = selectedModelId,
            WhisperUpdateIntervalMs = WhisperTuning.ClampUpdateIntervalMs(model.WhisperUpdateIntervalMs)
        };
    }

    /// <summary>
    /// Every section is nullable, so each missing section falls back to its own default.
    /// </summary>
    private sealed record AppSettingsDocument(
        int? SchemaVersion,
        GeneralSettings? General,
        ModelSettings? Model,
        HotkeySettings? Hotkey,
        AdvancedSettings? Advanced);
}
