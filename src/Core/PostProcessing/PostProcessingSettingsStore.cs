/*
 * Loads and saves post-processing settings as one JSON file. Reading goes through a document with
 * nullable fields, so missing fields fall back to PostProcessingSettings.Default. Load reads the
 * file on every call with no cache, and Load and Save take the same lock.
 */
using System.Text.Json;
using IceWhisper.Core.Helpers;

namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// One JSON file written through AtomicFileWriter; its ".bak" sibling is read only when the file
/// itself cannot be, as AppSettingsStore does.
/// </summary>
public sealed class PostProcessingSettingsStore
{
    /// <summary>
    /// Property names match case-insensitively, so files whose property casing differs still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _storagePath;
    private readonly object _gate = new();

    public PostProcessingSettingsStore(string storagePath)
    {
        _storagePath = storagePath;
    }

    public PostProcessingSettings Load()
    {
        lock (_gate)
        {
            // The defaults are returned when neither the file nor its ".bak" copy can be read.
            return AtomicFileWriter.Read(_storagePath, LoadFromPath, PostProcessingSettings.Default, "post-processing settings");
        }
    }

    public void Save(PostProcessingSettings settings)
    {
        lock (_gate)
        {
            AtomicFileWriter.Write(_storagePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }

    private static PostProcessingSettings LoadFromPath(string path)
    {
        var document = JsonSerializer.Deserialize<PostProcessingSettingsDocument>(File.ReadAllText(path), JsonOptions);
        if (document is null)
        {
            // A file holding JSON null yields the defaults.
            return PostProcessingSettings.Default;
        }

        // Missing fields take their defaults; a blank model id means no model.
        var defaults = PostProcessingSettings.Default;
        return new PostProcessingSettings(
            document.IsEnabled ?? defaults.IsEnabled,
            document.AiFormattingEnabled ?? defaults.AiFormattingEnabled,
            document.VoiceCommandsEnabled ?? defaults.VoiceCommandsEnabled,
            document.SelectedMode ?? defaults.SelectedMode,
            string.IsNullOrWhiteSpace(document.SelectedFormatterModelId) ? null : document.SelectedFormatterModelId);
    }

    /// <summary>
    /// Nullable fields let an absent property be told apart from an explicit false.
    /// </summary>
    private sealed record PostProcessingSettingsDocument(
        bool? IsEnabled,
        bool? AiFormattingEnabled,
        bool? VoiceCommandsEnabled,
        TextFormattingMode? SelectedMode,
        string? SelectedFormatterModelId);
}
