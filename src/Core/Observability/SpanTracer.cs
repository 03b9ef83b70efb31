/*
 * Tracks timing spans that are still in progress and turns each one into a SpanEvent when it
 * finishes. StartSpan stores the operation name, parent id, start time and a copy of the tags
 * under a new GUID key, then returns a SpanHandle. Tags and status set through the handle change
 * that entry under the tracer's lock. Finishing through Finish, Dispose or the handle's finalizer
 * removes the entry, computes the duration and passes the event to the optional completion
 * callback. A flag on each handle makes finishing happen at most once, and updates that arrive
 * afterwards are dropped.
 */
namespace IceWhisper.Core.Observability;

public sealed class SpanHandle : IDisposable
{
    private readonly SpanTracer _tracer;
    /// <summary>
    /// Becomes true on the first Finish, and stays true; it is read and written only under _sync.
    /// </summary>
    private bool _finished;
    private readonly object _sync = new();

    internal SpanHandle(string spanId, SpanTracer tracer)
    {
        SpanId = spanId;
        _tracer = tracer;
    }

    public string SpanId { get; }

    public void SetTag(string key, string value)
    {
        lock (_sync)
        {
            if (_finished)
            {
                return;
            }
        }
        // The tracer is called after the handle's lock is released. If a concurrent Finish wins in
        // between, the tracer no longer holds the id and the tag is silently ignored.
        _tracer.SetTag(SpanId, key, value);
    }

    public void SetStatus(SpanStatus status)
    {
        lock (_sync)
        {
            if (_finished)
            {
                return;
            }
        }
        _tracer.SetStatus(SpanId, status);
    }

    public SpanEvent? Finish()
    {
        lock (_sync)
        {
            if (_finished)
            {
                return null;
            }
            // The flag is set inside the lock, so when two threads call Finish together only one
            // reaches the tracer and the other gets null.
            _finished = true;
        }
        return _tracer.FinishSpan(SpanId);
    }

    public void Dispose()
    {
        Finish();
        // Once the span is finished explicitly, the finalizer is not needed, so it is skipped.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A handle that is dropped without Dispose still finishes here. Its span leaves the active set
    /// and is reported to the callback.
    /// </summary>
    ~SpanHandle()
    {
        try
        {
            Finish();
        }
        catch
        {
            // Thrown on the finalizer thread, the callback's exception would end the process.
        }
    }
}

public sealed class SpanTracer
{
    private sealed class ActiveSpan
    {
        public required string SpanId { get; init; }
        public required string? ParentSpanId { get; init; }
        public required string OperationName { get; init; }
        public required DateTimeOffset StartTimeUtc { get; init; }
        public required SpanStatus Status { get; set; }
        public required Dictionary<string, string> Tags { get; init; }
    }

    private readonly Action<SpanEvent>? _onSpanCompleted;
    private readonly object _sync = new();
    /// <summary>
    /// Spans that have started but not yet finished, keyed by span id; every access holds _sync.
    /// </summary>
    private readonly Dictionary<string, ActiveSpan> _activeSpans = new();

    public SpanTracer(Action<SpanEvent>? onSpanCompleted = null)
    {
        _onSpanCompleted = onSpanCompleted;
    }

    public int ActiveSpanCount
    {
        get
        {
            lock (_sync)
            {
                return _activeSpans.Count;
            }
        }
    }

    public SpanHandle StartSpan(
        string operationName,
        string? parentSpanId = null,
        IReadOnlyDictionary<string, string>? tags = null)
    {
        var spanId = Guid.NewGuid().ToString();
        lock (_sync)
        {
            // The caller's tags are copied, so later changes to the caller's dictionary do not
            // leak into the span.
            _activeSpans[spanId] = new ActiveSpan
            {
                SpanId = spanId,
                ParentSpanId = parentSpanId,
                OperationName = operationName,
                StartTimeUtc = DateTimeOffset.UtcNow,
                Status = SpanStatus.Ok,
                Tags = tags is null ? new Dictionary<string, string>() : new Dictionary<string, string>(tags)
            };
        }
        return new SpanHandle(spanId, this);
    }

    internal void SetTag(string spanId, string key, string value)
    {
        lock (_sync)
        {
            if (_activeSpans.TryGetValue(spanId, out var span))
            {
                span.Tags[key] = value;
            }
        }
    }

    internal void SetStatus(string spanId, SpanStatus status)
    {
        lock (_sync)
        {
            if (_activeSpans.TryGetValue(spanId, out var span))
            {
                span.Status = status;
            }
        }
    }

    internal SpanEvent? FinishSpan(string spanId)
    {
        ActiveSpan span;
        // The end time is taken before waiting for the lock, so lock contention does not add to
        // the measured duration.
        var endTime = DateTimeOffset.UtcNow;

        lock (_sync)
        {
            if (!_activeSpans.TryGetValue(spanId, out span!))
            {
                return null;
            }
            // Removing the span under the lock means at most one event is built per span id.
            _activeSpans.Remove(spanId);
        }

        // If the clock moves back so that the end is before the start, the negative difference is
        // clamped to 0.
        var duration = Math.Max(0, (endTime - span.StartTimeUtc).TotalMilliseconds);
        // Timestamps use the round-trip "O" format. The event takes the span's own tag dictionary,
        // which the tracer can no longer reach once the span is removed.
        var evt = SpanEvent.Create(
            span.OperationName,
            span.StartTimeUtc.ToString("O"),
            endTime.ToString("O"),
            duration,
            span.Status,
            span.Tags,
            span.ParentSpanId,
            span.SpanId);

        // Runs outside the lock on the finishing thread, which can be the finalizer thread; an
        // exception here propagates to the caller of Finish, except on that thread.
        _onSpanCompleted?.Invoke(evt);
        return evt;
    }
}
