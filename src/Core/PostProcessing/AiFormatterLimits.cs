namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// Character limits applied by AiFormatter before and after the engine runs. The assembled prompt
/// limit is the largest, because it holds the instructions, the context and the previous injection.
/// </summary>
public sealed record AiFormatterLimits(
    int MaxInputCharacters,
    int MaxPromptCharacters,
    int MaxContextCharacters,
    int MaxPreviousInjectionCharacters,
    int MaxCustomPromptCharacters,
    int MaxOutputCharacters);
