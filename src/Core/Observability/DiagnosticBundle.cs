namespace IceWhisper.Core.Observability;

/// <summary>Structured diagnostic bundle for support surfaces.</summary>
public sealed record DiagnosticBundle(
    string ExportedAt,
    string AppVersion,
    string BuildNumber,
    string Platform,
    string OsVersion,
    string DeviceModel,
    IReadOnlyList<ErrorEvent> Errors,
    IReadOnlyList<SpanEvent> Spans,
    IReadOnlyList<CrashEvent> Crashes,
    IReadOnlyList<Breadcrumb> RecentBreadcrumbs,
    IReadOnlyDictionary<string, string> Settings);
