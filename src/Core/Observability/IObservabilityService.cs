/*
 * Contract for recording breadcrumbs, errors and timed spans, and for reading back recent records
 * of each kind. Each read is capped by a limit that defaults to 100.
 */
namespace IceWhisper.Core.Observability;

public interface IObservabilityService
{
    void AddBreadcrumb(
        BreadcrumbCategory category,
        BreadcrumbLevel level,
        string message,
        IReadOnlyDictionary<string, string>? data = null);

    void CaptureError(
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null,
        bool isFatal = false);

    SpanHandle StartSpan(
        string operationName,
        string? parentSpanId = null,
        IReadOnlyDictionary<string, string>? tags = null);

    /// <summary>
    /// Reports a finished span in one call, with its duration in milliseconds and a status that
    /// defaults to Ok. StartSpan instead returns a handle, and both can name a parent span id.
    /// </summary>
    void CaptureSpan(
        string operationName,
        double durationMs,
        IReadOnlyDictionary<string, string>? tags = null,
        SpanStatus status = SpanStatus.Ok,
        string? parentSpanId = null);

    IReadOnlyList<ErrorEventRecord> GetRecentErrorRecords(int limit = 100);

    IReadOnlyList<SpanEventRecord> GetRecentSpanRecords(int limit = 100);

    IReadOnlyList<Breadcrumb> GetRecentBreadcrumbs(int limit = 100);

    void Clear();
}
