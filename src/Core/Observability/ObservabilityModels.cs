/*
 * Records for observability events: an envelope of event identity and device details, and the
 * error event that the bundle exporter deserializes and masks along with its breadcrumbs.
 */
using System.Collections.Generic;

namespace IceWhisper.Core.Observability;

public sealed record ObservabilityEnvelope(
    string EventId,
    string Timestamp,
    ObservabilityEventType Type,
    string AppVersion,
    string BuildNumber,
    string Platform,
    string OsVersion,
    string DeviceModel,
    string Locale);

public sealed record ErrorEvent(
    string ErrorDomain,
    string ErrorCode,
    string Message,
    string? StackTrace,
    bool IsFatal,
    IReadOnlyList<Breadcrumb> Breadcrumbs,
    IReadOnlyDictionary<string, string> Context);
