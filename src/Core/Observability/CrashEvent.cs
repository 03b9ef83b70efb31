/*
 * Immutable record of one crash: exception details, thread and binary image listings, and recent
 * breadcrumbs.
 */
namespace IceWhisper.Core.Observability;

public sealed record CrashEvent(
    string Source,
    string ExceptionType,
    string ExceptionMessage,
    string StackTrace,
    bool IsTerminating,
    IReadOnlyList<string> Threads,
    IReadOnlyList<string> BinaryImages,
    IReadOnlyList<Breadcrumb> LastBreadcrumbs);
