/*
 * Keeps a newest-first list of transcription entries in one JSON file, trimmed by age and count.
 * Each public call that touches the file takes _gate, reads the whole file, changes the list in
 * memory and rewrites it through AtomicFileWriter.Write. The *Unsafe helpers assume the caller
 * already holds _gate. Loading falls back to the ".bak" copy that the writer leaves behind, and
 * then to an empty list.
 */
using System.Text.Json;
using IceWhisper.Core.Helpers;
using Serilog;

namespace IceWhisper.Core.History;

/// <summary>
/// Delete matches entries by Id, and TimestampUtc drives both the ordering and the age-based
/// pruning.
/// </summary>
public sealed record TranscriptionEntry(
    Guid Id,
    DateTime TimestampUtc,
    string Text,
    string? ProcessName,
    double LatencyMs);

public sealed class TranscriptionHistoryStore
{
    private readonly string _storagePath;
    private readonly int _maxEntries;
    private readonly TimeSpan _retention;
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public TranscriptionHistoryStore(string storagePath, int maxEntries = 500, TimeSpan? retention = null)
    {
        _storagePath = storagePath;
        // A limit below 1 is raised to 1, so 0 or -5 still keeps the newest entry.
        _maxEntries = Math.Max(1, maxEntries);
        _retention = retention ?? TimeSpan.FromDays(30);
    }

    public IReadOnlyList<TranscriptionEntry> LoadEntries()
    {
        lock (_gate)
        {
            return LoadEntriesUnsafe();
        }
    }

    /// <summary>
    /// Each call rereads the file under the lock. Results keep the stored newest-first order, and a
    /// blank query returns the first maxResults entries unfiltered.
    /// </summary>
    public IReadOnlyList<TranscriptionEntry> Search(string? query, int maxResults = 100)
    {
        if (maxResults <= 0)
        {
            return Array.Empty<TranscriptionEntry>();
        }

        var entries = LoadEntries();
        if (string.IsNullOrWhiteSpace(query))
        {
            return entries.Take(maxResults).ToArray();
        }

        return entries
            .Where(entry =>
                entry.Text.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(entry.ProcessName) &&
                 entry.ProcessName.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .Take(maxResults)
            .ToArray();
    }

    public TranscriptionEntry AddEntry(string text, string? processName, double latencyMs)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank text is rejected before locking; ApplyRetention would silently drop such an
            // entry anyway.
            throw new InvalidOperationException("History entry text cannot be empty.");
        }

        var nowUtc = DateTime.UtcNow;
        var entry = new TranscriptionEntry(
            Guid.NewGuid(),
            nowUtc,
            text,
            string.IsNullOrWhiteSpace(processName) ? null : processName,
            latencyMs);

        lock (_gate)
        {
            var existing = LoadEntriesUnsafe().ToList();
            // The list is re-sorted during retention, so the insert position does not matter. With
            // 500 entries already stored and the default limit of 500, the oldest entry falls off.
            existing.Insert(0, entry);
            var retained = ApplyRetention(existing, nowUtc);
            SaveUnsafe(retained);
        }

        return entry;
    }

    public bool Delete(Guid id)
    {
        lock (_gate)
        {
            var existing = LoadEntriesUnsafe().ToList();
            // Every entry with the id is removed, and the file is rewritten only when something
            // matched.
            var removed = existing.RemoveAll(entry => entry.Id == id);
            if (removed > 0)
            {
                SaveUnsafe(existing);
            }

            return removed > 0;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // An empty JSON array is written, and the writer keeps the previous contents as
            // ".bak".
            SaveUnsafe(Array.Empty<TranscriptionEntry>());
        }
    }

    /// <summary>
    /// A missing file gives an empty list. A read or parse failure tries the ".bak" copy, then
    /// returns empty, so this method never throws. nowUtc is taken once, so both attempts use the
    /// same retention floor.
    /// </summary>
    private IReadOnlyList<TranscriptionEntry> LoadEntriesUnsafe()
    {
        if (!File.Exists(_storagePath))
        {
            return Array.Empty<TranscriptionEntry>();
        }

        var nowUtc = DateTime.UtcNow;
        try
        {
            return LoadEntriesFromPath(_storagePath, nowUtc);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load transcription history from {Path}; attempting backup", _storagePath);

            var backupPath = _storagePath + ".bak";
            if (File.Exists(backupPath))
            {
                try
                {
                    return LoadEntriesFromPath(backupPath, nowUtc);
                }
                catch (Exception backupEx)
                {
                    Log.Warning(backupEx, "Failed to load transcription history backup from {Path}", backupPath);
                }
            }

            return Array.Empty<TranscriptionEntry>();
        }
    }

    private IReadOnlyList<TranscriptionEntry> LoadEntriesFromPath(string path, DateTime nowUtc)
    {
        var json = File.ReadAllText(path);
        // A file containing the JSON literal null deserializes to null and is treated as empty.
        var deserialized = JsonSerializer.Deserialize<List<TranscriptionEntry>>(json, JsonOptions);
        if (deserialized is null)
        {
            return Array.Empty<TranscriptionEntry>();
        }

        // Retention is applied on read too, so expired entries vanish from results before the next
        // write removes them from disk.
        return ApplyRetention(deserialized, nowUtc);
    }

    private List<TranscriptionEntry> ApplyRetention(IEnumerable<TranscriptionEntry> entries, DateTime nowUtc)
    {
        // With the default 30 days, an entry stamped 31 days before nowUtc falls below the floor
        // and is dropped.
        var floor = nowUtc - _retention;
        return entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Text))
            .Where(entry => entry.TimestampUtc >= floor)
            .OrderByDescending(entry => entry.TimestampUtc)
            .Take(_maxEntries)
            .ToList();
    }

    /// <summary>
    /// The whole list is serialized indented and replaces the file in one move.
    /// </summary>
    private void SaveUnsafe(IReadOnlyList<TranscriptionEntry> entries)
    {
        var json = JsonSerializer.Serialize(entries, JsonOptions);
        AtomicFileWriter.Write(_storagePath, json);
    }
}
