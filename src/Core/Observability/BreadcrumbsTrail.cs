/*
 * Keeps a fixed-size, thread-safe ring of the most recent breadcrumbs. Once the buffer is full,
 * Add overwrites the oldest entry, and Snapshot copies the live entries out oldest first. Every
 * member that touches the buffer, write index or count does so under one lock, so a snapshot never
 * sees a half-applied add.
 */
namespace IceWhisper.Core.Observability;

public sealed record Breadcrumb(
    string Timestamp,
    BreadcrumbCategory Category,
    BreadcrumbLevel Level,
    string Message,
    IReadOnlyDictionary<string, string>? Data = null)
{
    /// <summary>
    /// Stamps the crumb with the current UTC time in round-trip ISO 8601 form.
    /// </summary>
    public static Breadcrumb Create(
        BreadcrumbCategory category,
        BreadcrumbLevel level,
        string message,
        IReadOnlyDictionary<string, string>? data = null) =>
        new(DateTimeOffset.UtcNow.ToString("O"), category, level, message, data);
}

public sealed class BreadcrumbTrail
{
    private readonly object _sync = new();
    private readonly Breadcrumb?[] _buffer;
    private int _writeIndex;
    private int _count;

    public BreadcrumbTrail(int capacity = 100)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
        }

        Capacity = capacity;
        _buffer = new Breadcrumb?[capacity];
    }

    public int Capacity { get; }

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _count;
            }
        }
    }

    public void Add(Breadcrumb breadcrumb)
    {
        ArgumentNullException.ThrowIfNull(breadcrumb);

        lock (_sync)
        {
            _buffer[_writeIndex] = breadcrumb;
            // Wraps back to slot 0 after the last slot, so once the buffer is full the next add
            // replaces the oldest crumb.
            _writeIndex = (_writeIndex + 1) % Capacity;
            if (_count < Capacity)
            {
                _count++;
            }
        }
    }

    public IReadOnlyList<Breadcrumb> Snapshot()
    {
        lock (_sync)
        {
            if (_count == 0)
            {
                return Array.Empty<Breadcrumb>();
            }

            // Finds the oldest live slot. With capacity 3 after five adds, write index 2 and count
            // 3 give start (2-3+3)%3 = 2, so slots are read in the order 2, 0, 1.
            var startIndex = (_writeIndex - _count + Capacity) % Capacity;
            var snapshot = new List<Breadcrumb>(_count);
            for (var i = 0; i < _count; i++)
            {
                var index = (startIndex + i) % Capacity;
                var item = _buffer[index];
                if (item is not null)
                {
                    snapshot.Add(item);
                }
            }

            return snapshot;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // Drops the references to old crumbs as well as resetting the indices.
            Array.Clear(_buffer);
            _writeIndex = 0;
            _count = 0;
        }
    }
}
