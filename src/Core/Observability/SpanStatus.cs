/*
 * Outcome attached to a span; CaptureSpan defaults it to Ok.
 */
namespace IceWhisper.Core.Observability;

public enum SpanStatus
{
    Ok,
    Error,
    Cancelled
}
