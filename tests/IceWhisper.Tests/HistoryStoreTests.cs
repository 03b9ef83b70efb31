/*
 * Tests for the JSON-file transcription history: entries come back newest first, search, delete
 * and clear are seen by a second instance on the same file, and old entries are pruned by age and
 * by count.
 */
using System.Text.Json;
using IceWhisper.Core.History;

namespace IceWhisper.Tests;

public sealed class HistoryStoreTests
{
    [Fact]
    public void EntriesAreKeptNewestFirstSearchedAndRemoved()
    {
        using var temp = new TempDirectory();
        var store = new TranscriptionHistoryStore(temp.File("history.json"));
        var report = store.AddEntry("Send the report to Dana", "OUTLOOK", 120);
        var notes = store.AddEntry("meeting notes", "slack", 80);

        // A second instance reads what the first one wrote.
        var reopened = new TranscriptionHistoryStore(temp.File("history.json"));
        Assert.Equal(new[] { notes.Id, report.Id }, reopened.LoadEntries().Select(entry => entry.Id));
        // Search ignores case and matches the app name as well as the text: "OUTLOOK" was stored,
        // and "outlook" finds it.
        Assert.Equal(report.Id, Assert.Single(reopened.Search("REPORT")).Id);
        Assert.Equal(report.Id, Assert.Single(reopened.Search("outlook")).Id);
        // A blank query matches every entry.
        Assert.Equal(2, reopened.Search(" ").Count);

        Assert.True(reopened.Delete(report.Id));
        // A delete made through one instance shows up in the other, so each load reads the file.
        Assert.Equal(notes.Id, Assert.Single(store.LoadEntries()).Id);
        store.Clear();
        Assert.Empty(reopened.Search(null));
    }

    [Fact]
    public void RetentionAgeAndEntryLimitDropOldEntries()
    {
        using var temp = new TempDirectory();
        var path = temp.File("history.json");
        var now = DateTime.UtcNow;
        File.WriteAllText(path, JsonSerializer.Serialize(new[]
        {
            new TranscriptionEntry(Guid.NewGuid(), now.AddDays(-31), "too old", null, 1),
            new TranscriptionEntry(Guid.NewGuid(), now.AddDays(-2), "older", null, 1),
            new TranscriptionEntry(Guid.NewGuid(), now.AddDays(-1), "recent", null, 1),
        }));

        // The 31-day-old entry is dropped by age, and the limit of 2 then keeps the two newest.
        var store = new TranscriptionHistoryStore(path, maxEntries: 2);
        Assert.Equal(new[] { "recent", "older" }, store.LoadEntries().Select(entry => entry.Text));

        store.AddEntry("newest", "code", 5);
        // Adding a third entry pushes out the oldest one, "older".
        Assert.Equal(new[] { "newest", "recent" }, store.LoadEntries().Select(entry => entry.Text));
    }
}
