using System.Text.Json;
using System.Text.Json.Serialization;
using IceWhisper.Core.Helpers;

namespace IceWhisper.Platform;

/// <summary>
/// The completed first-run steps, kept in a small JSON file with a ".bak" sibling used as a read
/// fallback.
/// </summary>
public sealed class OnboardingStateService
{
    private const OnboardingStep RequiredSteps =
        OnboardingStep.ModelsReady | OnboardingStep.MicrophoneReady | OnboardingStep.InjectionGuidanceAcknowledged;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _statePath;
    private readonly object _gate = new();

    public OnboardingStateService(string? statePath = null)
    {
        _statePath = statePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IceWhisper",
            "Settings",
            "onboarding.json");
    }

    public bool IsStepCompleted(OnboardingStep step) => (Load() & step) == step;

    public void MarkStepCompleted(OnboardingStep step)
    {
        lock (_gate)
        {
            var document = new OnboardingDocument(Load() | step);
            AtomicFileWriter.Write(_statePath, JsonSerializer.Serialize(document, JsonOptions));
        }
    }

    public bool IsCompleted() => IsStepCompleted(RequiredSteps);

    /// <summary>
    /// A missing file means no step is done; an unreadable one falls back to the backup.
    /// </summary>
    private OnboardingStep Load()
    {
        lock (_gate)
        {
            return AtomicFileWriter.Read(_statePath, LoadFromPath, OnboardingStep.None, "onboarding state");
        }
    }

    private static OnboardingStep LoadFromPath(string path) =>
        JsonSerializer.Deserialize<OnboardingDocument>(File.ReadAllText(path), JsonOptions)?.CompletedSteps ?? OnboardingStep.None;

    private sealed record OnboardingDocument(OnboardingStep CompletedSteps);
}
