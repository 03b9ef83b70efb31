/*
 * Kinds of observability event: error, breadcrumb, span, and crash.
 */
namespace IceWhisper.Core.Observability;

public enum ObservabilityEventType
{
    Error,
    Breadcrumb,
    Span,
    Crash
}
