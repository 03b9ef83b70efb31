/*
 * Stores observability events in one SQLite table. Each row holds the event's envelope and payload
 * as JSON, plus its type and an insert time in seconds. Writes go through Execute and reads
 * through Query, both under one lock on a single open connection. Query returns the newest rows of
 * one type in time order. ApplyRetention trims by age and then by count, both ordered by insert
 * time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace IceWhisper.Core.Observability;

/// <summary>
/// SQLite table of observability events, one row per event; calls are serialized on one connection.
/// </summary>
public sealed class ObservabilityStore : IDisposable
{
    /// <summary>
    /// Enums are written as their names rather than as numbers in the stored JSON.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SqliteConnection _connection;
    private readonly object _gate = new();

    public ObservabilityStore(string dbPath)
    {
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Pooling is off, so disposing the connection closes the database file instead of leaving
        // it in a pool.
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        _connection.Open();
        // IF NOT EXISTS lets each start reuse an existing database; the index covers Query's
        // filter on type and its order on created_at.
        Execute(
            """
            CREATE TABLE IF NOT EXISTS events (
                id TEXT PRIMARY KEY,
                timestamp TEXT NOT NULL,
                type INTEGER NOT NULL,
                envelope_json TEXT NOT NULL,
                payload_json TEXT NOT NULL,
                created_at REAL NOT NULL);
            CREATE INDEX IF NOT EXISTS events_type_created ON events (type, created_at);
            """);
    }

    public void Insert<T>(ObservabilityEventType type, ObservabilityEnvelope envelope, T payload)
    {
        // Serialization happens before the lock is taken.
        var envelopeJson = JsonSerializer.Serialize(envelope, SerializerOptions);
        var payloadJson = JsonSerializer.Serialize(payload, SerializerOptions);
        // created_at is Unix time in seconds with a millisecond fraction, e.g. 1,500 ms gives 1.5;
        // envelope.EventId is the primary key, so inserting the same id twice throws.
        Execute(
            "INSERT INTO events (id, timestamp, type, envelope_json, payload_json, created_at) VALUES ($id, $timestamp, $type, $envelope, $payload, $createdAt)",
            ("$id", envelope.EventId),
            ("$timestamp", envelope.Timestamp),
            ("$type", (int)type),
            ("$envelope", envelopeJson),
            ("$payload", payloadJson),
            ("$createdAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d));
    }

    /// <summary>
    /// The newest rows, at most limit of them, oldest first.
    /// </summary>
    public IReadOnlyList<StoredEvent> Query(ObservabilityEventType type, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // rowid breaks ties between rows stamped in the same millisecond, so a later insert
            // counts as newer.
            command.CommandText = "SELECT id, timestamp, type, envelope_json, payload_json, created_at FROM events WHERE type = $type ORDER BY created_at DESC, rowid DESC LIMIT $limit";
            command.Parameters.AddWithValue("$type", (int)type);
            // A negative limit is clamped to 0, which returns no rows.
            command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            using var reader = command.ExecuteReader();
            var rows = new List<StoredEvent>();
            while (reader.Read())
            {
                rows.Add(new StoredEvent(
                    reader.GetString(0),
                    reader.GetString(1),
                    (ObservabilityEventType)reader.GetInt32(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetDouble(5)));
            }

            // Rows arrive newest first so LIMIT keeps the newest; reversing gives oldest first.
            rows.Reverse();
            return rows;
        }
    }

    public void DeleteAll() => Execute("DELETE FROM events");

    /// <summary>
    /// Drops rows older than retentionDays, then all but the newest maxEvents.
    /// </summary>
    public void ApplyRetention(int retentionDays, int maxEvents)
    {
        // With 0 days the cutoff is the current moment, so every row stamped earlier is deleted; a
        // negative value puts the cutoff in the future.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays).ToUnixTimeMilliseconds() / 1000d;
        Execute("DELETE FROM events WHERE created_at < $cutoff", ("$cutoff", cutoff));
        // Runs after the age pass and keeps the newest maxEvents in the same order Query uses; 0
        // or less empties the table.
        Execute(
            "DELETE FROM events WHERE rowid NOT IN (SELECT rowid FROM events ORDER BY created_at DESC, rowid DESC LIMIT $max)",
            ("$max", Math.Max(0, maxEvents)));
    }

    public void Dispose()
    {
        // Taking the gate waits for any running command to finish before the connection closes.
        lock (_gate)
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Each statement runs under the gate, so calls from several threads never use the connection
    /// at the same time.
    /// </summary>
    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }

            command.ExecuteNonQuery();
        }
    }
}
