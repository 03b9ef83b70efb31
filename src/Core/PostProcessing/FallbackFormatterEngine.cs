/*
 * Gives callers one engine in place of two: Name follows the primary while it is available,
 * IsAvailable is true when either engine can run, and a reason is reported only when neither can.
 * Each time a primary result is dropped in favour of the fallback, a warning is logged with both
 * engine names.
 */
using Serilog;

namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// Uses the primary engine while it is available and answers; the fallback answers when the
/// primary is unavailable, throws or returns only whitespace.
/// </summary>
public sealed class FallbackFormatterEngine : IAiFormatterEngine
{
    private readonly IAiFormatterEngine _primary;
    private readonly IAiFormatterEngine _fallback;

    public FallbackFormatterEngine(IAiFormatterEngine primary, IAiFormatterEngine fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    public string Name => _primary.IsAvailable ? _primary.Name : _fallback.Name;

    public bool IsAvailable => _primary.IsAvailable || _fallback.IsAvailable;

    /// <summary>
    /// The primary's reason is preferred; the fallback's is used only when the primary gives null.
    /// </summary>
    public string? AvailabilityReason => IsAvailable ? null : _primary.AvailabilityReason ?? _fallback.AvailabilityReason;

    /// <summary>
    /// Only the primary needs warming; the fallback is expected to be cheap.
    /// </summary>
    public Task WarmupAsync(CancellationToken cancellationToken = default)
        => _primary.IsAvailable ? _primary.WarmupAsync(cancellationToken) : Task.CompletedTask;

    public async Task<string> GenerateAsync(
        string text,
        string prompt,
        TextFormattingMode mode,
        string customPrompt,
        CancellationToken cancellationToken = default)
    {
        // An unavailable primary is skipped without logging, and the call goes straight to the
        // fallback.
        if (_primary.IsAvailable)
        {
            // The catch filter applies only while the token is not cancelled, so a cancelled call
            // propagates instead of running the fallback.
            try
            {
                var result = await _primary.GenerateAsync(text, prompt, mode, customPrompt, cancellationToken).ConfigureAwait(false);
                // Whitespace counts as no answer: a primary result of "  \n" falls through to the
                // warning and then to the fallback.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    return result;
                }

                Log.Warning("Formatter {Engine} returned no text; using {Fallback}", _primary.Name, _fallback.Name);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Log.Warning(ex, "Formatter {Engine} failed; using {Fallback}", _primary.Name, _fallback.Name);
            }
        }

        // Exceptions and empty results from the fallback reach the caller unchanged.
        return await _fallback.GenerateAsync(text, prompt, mode, customPrompt, cancellationToken).ConfigureAwait(false);
    }
}
