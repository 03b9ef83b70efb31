/*
 * Named text-formatter contract with an availability flag, a nullable reason string, an async
 * warmup, and async generation from text, prompt, mode and custom prompt.
 */
namespace IceWhisper.Core.PostProcessing;

public interface IAiFormatterEngine
{
    string Name { get; }

    bool IsAvailable { get; }

    string? AvailabilityReason { get; }

    Task WarmupAsync(CancellationToken cancellationToken = default);

    Task<string> GenerateAsync(
        string text,
        string prompt,
        TextFormattingMode mode,
        string customPrompt,
        CancellationToken cancellationToken = default);
}
