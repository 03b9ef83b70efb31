/*
 * Records breadcrumbs, errors and spans, writing each to an optional ObservabilityStore and
 * keeping errors and spans in in-memory lists when there is no store or an insert throws. Every
 * breadcrumb also goes into a trail sized by the constructor, and the trail's snapshot is attached
 * to each captured error. Spans started through the tracer and spans captured with a known
 * duration both go through RecordSpan. Reads use the store when one is set, turning each row's
 * envelope and payload JSON back into records and dropping rows that fail; without a store they
 * return the newest entries of the in-memory lists under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace IceWhisper.Core.Observability;

public sealed class ObservabilityService : IObservabilityService, IDisposable
{
    /// <summary>
    /// Called each time an envelope is built, so every event carries the context current at that
    /// moment; the default passes "unknown" for both DeviceContext.Current arguments.
    /// </summary>
    private readonly Func<DeviceContext> _contextProvider;
    private readonly BreadcrumbTrail _breadcrumbs;
    private readonly SpanTracer _spanTracer;
    private readonly ObservabilityStore? _store;
    /// <summary>
    /// When true, Dispose also disposes the store; otherwise the caller keeps that responsibility.
    /// </summary>
    private readonly bool _ownsStore;
    /// <summary>
    /// Guards _errors and _spans for captures and reads that may run on different threads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Fallback storage for errors; nothing here trims it except Clear.
    /// </summary>
    private readonly List<ErrorEventRecord> _errors = [];
    private readonly List<SpanEventRecord> _spans = [];

    public ObservabilityService(
        int breadcrumbCapacity = 100,
        ObservabilityStore? store = null,
        Func<DeviceContext>? contextProvider = null,
        bool ownsStore = false)
    {
        _store = store;
        _ownsStore = ownsStore;
        _contextProvider = contextProvider ?? (() => DeviceContext.Current("unknown", "unknown"));
        _breadcrumbs = new BreadcrumbTrail(breadcrumbCapacity);
        // RecordSpan is the tracer's callback, so spans from StartSpan and CaptureSpan are stored
        // the same way.
        _spanTracer = new SpanTracer(RecordSpan);
    }

    public void Dispose()
    {
        if (_ownsStore)
        {
            _store?.Dispose();
        }
    }

    public void AddBreadcrumb(
        BreadcrumbCategory category,
        BreadcrumbLevel level,
        string message,
        IReadOnlyDictionary<string, string>? data = null)
    {
        var breadcrumb = Breadcrumb.Create(category, level, message, data);
        // The breadcrumb enters the trail before the insert is tried, so a failed insert still
        // leaves it in later error snapshots and in GetRecentBreadcrumbs.
        _breadcrumbs.Add(breadcrumb);
        if (_store is not null)
        {
            try
            {
                _store.Insert(
                    ObservabilityEventType.Breadcrumb,
                    BuildEnvelope(ObservabilityEventType.Breadcrumb),
                    breadcrumb);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and breadcrumbs have no in-memory fallback besides the
                // trail.
                Log.Debug(ex, "Failed to persist breadcrumb observability event.");
            }
        }
    }

    public void CaptureError(
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null,
        bool isFatal = false)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var (classification, errorCode) = Classify(exception);
        // The context dictionary is copied, so later changes by the caller don't alter the event;
        // a null context becomes an empty dictionary.
        var errorEvent = new ErrorEvent(
            classification,
            errorCode,
            exception.Message,
            exception.StackTrace,
            isFatal,
            _breadcrumbs.Snapshot(),
            context is null ? new Dictionary<string, string>() : new Dictionary<string, string>(context));
        var envelope = BuildEnvelope(ObservabilityEventType.Error);
        if (_store is not null)
        {
            try
            {
                _store.Insert(ObservabilityEventType.Error, envelope, errorEvent);
                // After a successful insert the error lives only in the store, not also in
                // _errors.
                return;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to persist error observability event.");
            }
        }

        // Reached when there is no store or the insert threw.
        lock (_sync)
        {
            _errors.Add(new ErrorEventRecord(envelope, errorEvent));
        }
    }

    public SpanHandle StartSpan(
        string operationName,
        string? parentSpanId = null,
        IReadOnlyDictionary<string, string>? tags = null) =>
        _spanTracer.StartSpan(operationName, parentSpanId, tags);

    public void CaptureSpan(
        string operationName,
        double durationMs,
        IReadOnlyDictionary<string, string>? tags = null,
        SpanStatus status = SpanStatus.Ok,
        string? parentSpanId = null)
    {
        // Negative durations are clamped, so -5 becomes 0 and start equals end.
        var normalizedDuration = Math.Max(0d, durationMs);
        var endTime = DateTimeOffset.UtcNow;
        // Start is computed back from now: a duration of 250 puts start 250 ms before end, and
        // both are written as round-trip "O" strings.
        var startTime = endTime - TimeSpan.FromMilliseconds(normalizedDuration);
        var span = SpanEvent.Create(
            operationName,
            startTime.ToString("O"),
            endTime.ToString("O"),
            normalizedDuration,
            status,
            tags,
            parentSpanId,
            null);
        RecordSpan(span);
    }

    public IReadOnlyList<ErrorEventRecord> GetRecentErrorRecords(int limit = 100)
    {
        if (_store is not null)
        {
            // limit goes to Query unchanged, and rows that fail to deserialize are dropped, so
            // fewer than limit records can come back; errors kept in memory after a failed insert
            // are not returned while a store is set.
            return _store.Query(ObservabilityEventType.Error, limit)
                .Select(ToErrorRecord)
                .Where(record => record is not null)
                .Select(record => record!)
                .ToList();
        }

        lock (_sync)
        {
            // A negative limit becomes 0 and yields an empty list; TakeLast keeps the newest
            // entries in insertion order, so 150 errors with limit 100 returns entries 51 to 150,
            // copied so the caller can use them outside the lock.
            return _errors.TakeLast(Math.Max(0, limit)).ToList();
        }
    }

    public IReadOnlyList<SpanEventRecord> GetRecentSpanRecords(int limit = 100)
    {
        if (_store is not null)
        {
            return _store.Query(ObservabilityEventType.Span, limit)
                .Select(ToSpanRecord)
                .Where(record => record is not null)
                .Select(record => record!)
                .ToList();
        }

        lock (_sync)
        {
            return _spans.TakeLast(Math.Max(0, limit)).ToList();
        }
    }

    public IReadOnlyList<Breadcrumb> GetRecentBreadcrumbs(int limit = 100) =>
        _breadcrumbs.Snapshot().TakeLast(Math.Max(0, limit)).ToList();

    public void Clear()
    {
        // Empties the store as well as the in-memory lists and the trail.
        _store?.DeleteAll();
        lock (_sync)
        {
            _errors.Clear();
            _spans.Clear();
        }

        _breadcrumbs.Clear();
    }

    private void RecordSpan(SpanEvent span)
    {
        var envelope = BuildEnvelope(ObservabilityEventType.Span);
        if (_store is not null)
        {
            try
            {
                _store.Insert(ObservabilityEventType.Span, envelope, span);
                return;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to persist span observability event.");
            }
        }

        lock (_sync)
        {
            _spans.Add(new SpanEventRecord(envelope, span));
        }
    }

    /// <summary>
    /// An AudioCaptureException uses its Error value as the code, an OnnxRuntimeException uses the
    /// fixed code "runtimeError", and any other exception becomes "Uncaught" with its type name,
    /// for example ("Uncaught", "InvalidOperationException").
    /// </summary>
    private static (string Classification, string ErrorCode) Classify(Exception exception)
    {
        return exception switch
        {
            Audio.AudioCaptureException audioException => (
                nameof(Audio.AudioCaptureException),
                audioException.Error.ToString()),
            Onnx.OnnxRuntimeException => (
                nameof(Onnx.OnnxRuntimeException),
                "runtimeError"),
            _ => (
                "Uncaught",
                exception.GetType().Name)
        };
    }

    private ObservabilityEnvelope BuildEnvelope(ObservabilityEventType type)
    {
        var context = _contextProvider();

        return new ObservabilityEnvelope(
            Guid.NewGuid().ToString(),
            DateTimeOffset.UtcNow.ToString("O"),
            type,
            context.AppVersion,
            context.BuildNumber,
            context.Platform,
            context.OsVersion,
            context.DeviceModel,
            context.Locale);
    }

    private static ErrorEventRecord? ToErrorRecord(StoredEvent stored)
    {
        try
        {
            // Both columns are read with the store's SerializerOptions.
            var envelope = JsonSerializer.Deserialize<ObservabilityEnvelope>(stored.EnvelopeJson, ObservabilityStore.SerializerOptions);
            var payload = JsonSerializer.Deserialize<ErrorEvent>(stored.PayloadJson, ObservabilityStore.SerializerOptions);
            // Deserialize gives null when the JSON is the literal null, and such a row is skipped.
            if (envelope is null || payload is null)
            {
                Log.Debug("Observability error record hydration returned null for row {RowId}.", stored.Id);
                return null;
            }

            return new ErrorEventRecord(envelope, payload);
        }
        catch (Exception ex)
        {
            // A parse failure returns null, so one bad row does not fail the whole query.
            Log.Debug(ex, "Observability error record hydration failed for row {RowId}.", stored.Id);
            return null;
        }
    }

    private static SpanEventRecord? ToSpanRecord(StoredEvent stored)
    {
        try
        {
            // Reads rows the same way as ToErrorRecord, but the payload is a SpanEvent.
            var envelope = JsonSerializer.Deserialize<ObservabilityEnvelope>(stored.EnvelopeJson, ObservabilityStore.SerializerOptions);
            var payload = JsonSerializer.Deserialize<SpanEvent>(stored.PayloadJson, ObservabilityStore.SerializerOptions);
            if (envelope is null || payload is null)
            {
                Log.Debug("Observability span record hydration returned null for row {RowId}.", stored.Id);
                return null;
            }

            return new SpanEventRecord(envelope, payload);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Observability span record hydration failed for row {RowId}.", stored.Id);
            return null;
        }
    }
}
