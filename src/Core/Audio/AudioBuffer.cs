/*
 * Keeps float samples in a circular array that grows on demand, so samples appended at the tail
 * can be removed from the head in fixed counts or all at once. `_headIndex` marks the oldest
 * sample and `_count` how many follow it, wrapping past the array end; there is no locking, so
 * callers serialize access.
 */
namespace IceWhisper.Core.Audio;

public sealed class AudioBuffer
{
    private float[] _storage;
    private int _headIndex;
    private int _count;

    public AudioBuffer(int reserveCapacity = 0)
    {
        var initialCapacity = Math.Max(16, reserveCapacity);
        _storage = new float[initialCapacity];
    }

    public int Count => _count;

    public void Append(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
        {
            return;
        }

        EnsureCapacity(_count + samples.Length);

        // Example: with length 16, head 10 and count 4, the write index is 14; appending 5 samples
        // copies 2 into slots 14–15 and wraps the other 3 to slots 0–2.
        var writeIndex = (_headIndex + _count) % _storage.Length;
        var firstSegment = Math.Min(samples.Length, _storage.Length - writeIndex);
        samples[..firstSegment].CopyTo(_storage.AsSpan(writeIndex, firstSegment));

        var remaining = samples.Length - firstSegment;
        if (remaining > 0)
        {
            samples[firstSegment..].CopyTo(_storage.AsSpan(0, remaining));
        }

        _count += samples.Length;
    }

    public float[]? PopFirst(int amount)
    {
        // Returns null rather than a partial block when fewer than `amount` samples are held, so
        // callers can loop until null.
        if (amount <= 0 || _count < amount)
        {
            return null;
        }

        var output = new float[amount];
        CopyOut(_headIndex, output);
        _headIndex = (_headIndex + amount) % _storage.Length;
        _count -= amount;

        if (_count == 0)
        {
            // Rewinding an empty buffer to index 0 keeps the next appends contiguous.
            _headIndex = 0;
        }

        return output;
    }

    public float[] Drain()
    {
        if (_count <= 0)
        {
            return [];
        }

        var output = new float[_count];
        CopyOut(_headIndex, output);
        _headIndex = 0;
        _count = 0;
        return output;
    }

    public void Reset()
    {
        _headIndex = 0;
        _count = 0;
    }

    private void EnsureCapacity(int requiredCapacity)
    {
        if (requiredCapacity <= _storage.Length)
        {
            return;
        }

        var newStorage = new float[Math.Max(requiredCapacity, _storage.Length * 2)];
        // Contents are unwrapped into the new array from index 0, because wrap positions computed
        // against the old length would be wrong for the new one.
        CopyOut(_headIndex, newStorage.AsSpan(0, _count));
        _storage = newStorage;
        _headIndex = 0;
    }

    private void CopyOut(int startIndex, Span<float> destination)
    {
        if (destination.Length == 0)
        {
            return;
        }

        var firstSegment = Math.Min(destination.Length, _storage.Length - startIndex);
        ReadOnlySpan<float> source = _storage.AsSpan(startIndex, firstSegment);
        source.CopyTo(destination[..firstSegment]);

        var remaining = destination.Length - firstSegment;
        if (remaining > 0)
        {
            source = _storage.AsSpan(0, remaining);
            source.CopyTo(destination[firstSegment..]);
        }
    }
}
