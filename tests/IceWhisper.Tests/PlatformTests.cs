/*
 * Tests that hotkey gestures are normalised to one spelling, and that onboarding progress is saved
 * so that a new instance on the same file sees it.
 */
using IceWhisper.Platform;

namespace IceWhisper.Tests;

public sealed class PlatformTests
{
    [Fact]
    public void HotkeyGesturesNormalizeToOneFormAndInvalidOnesAreRefused()
    {
        // Case, spaces, "Caps" or "CapsLock", and key order all normalise to "Shift+Caps".
        foreach (var spelling in new[] { "Shift+Caps", "shift + capslock", "CAPSLOCK+SHIFT" })
        {
            Assert.True(HotkeyManager.TryNormalizeGesture(spelling, out var normalized, out var error), error);
            Assert.Equal("Shift+Caps", normalized);
        }

        Assert.True(HotkeyManager.TryNormalizeGesture("win+shift+control+k", out var ordered, out _));
        // Modifiers come out in the order Ctrl, Shift, Win, followed by the key.
        Assert.Equal("Ctrl+Shift+Win+K", ordered);

        // Refused: a key with no modifier, modifiers with no key, PrintScreen as the key, and two
        // keys; each gives an empty result and a non-blank error.
        foreach (var invalid in new[] { "Caps", "Ctrl+Shift", "Ctrl+PrintScreen", "Ctrl+A+B" })
        {
            Assert.False(HotkeyManager.TryNormalizeGesture(invalid, out var normalized, out var error));
            Assert.Equal("", normalized);
            Assert.False(string.IsNullOrWhiteSpace(error));
        }
    }

    [Fact]
    public void OnboardingStepsPersistAndCompleteOnlyWithAllThree()
    {
        using var temp = new TempDirectory();
        var path = temp.File("onboarding.json");
        var first = new OnboardingStateService(path);
        first.MarkStepCompleted(OnboardingStep.ModelsReady);
        first.MarkStepCompleted(OnboardingStep.MicrophoneReady);

        var second = new OnboardingStateService(path);
        Assert.True(second.IsStepCompleted(OnboardingStep.ModelsReady));
        Assert.False(second.IsStepCompleted(OnboardingStep.InjectionGuidanceAcknowledged));
        Assert.False(second.IsCompleted());

        second.MarkStepCompleted(OnboardingStep.InjectionGuidanceAcknowledged);
        // Only after all three steps are done does IsCompleted return true.
        Assert.True(new OnboardingStateService(path).IsCompleted());
    }
}
