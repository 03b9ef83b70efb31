namespace IceWhisper.Platform;

/// <summary>
/// Tracks permission/setup completion checkpoints for first-run onboarding.
/// </summary>
[Flags]
public enum OnboardingStep
{
    /// <summary>
    /// Each step is its own bit; all three combined give 1 | 2 | 4 = 7.
    /// </summary>
    None = 0,
    ModelsReady = 1 << 0,
    MicrophoneReady = 1 << 1,
    InjectionGuidanceAcknowledged = 1 << 2
}
