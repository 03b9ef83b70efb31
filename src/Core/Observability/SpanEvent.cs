/*
 * An immutable record of one completed timed operation: string timestamps, duration, status, tags,
 * and an optional parent id that links spans into a tree.
 */
namespace IceWhisper.Core.Observability;

public sealed record SpanEvent(
    string SpanId,
    string? ParentSpanId,
    string OperationName,
    string StartTime,
    string EndTime,
    double DurationMs,
    SpanStatus Status,
    IReadOnlyDictionary<string, string> Tags)
{
    public static SpanEvent Create(
        string operationName,
        string startTime,
        string endTime,
        double durationMs,
        SpanStatus status = SpanStatus.Ok,
        IReadOnlyDictionary<string, string>? tags = null,
        string? parentSpanId = null,
        string? spanId = null)
    {
        // Fills in defaults so every event is complete: a new GUID string when no span id is
        // given, and an empty dictionary instead of null tags.
        return new SpanEvent(
            SpanId: spanId ?? Guid.NewGuid().ToString(),
            ParentSpanId: parentSpanId,
            OperationName: operationName,
            StartTime: startTime,
            EndTime: endTime,
            DurationMs: durationMs,
            Status: status,
            Tags: tags ?? new Dictionary<string, string>());
    }
}
