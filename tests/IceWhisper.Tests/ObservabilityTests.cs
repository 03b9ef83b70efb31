/*
 * Tests for the observability service and its SQLite-backed store: errors carry earlier
 * breadcrumbs, spans and breadcrumbs are stored as rows, Clear empties every event type, queries
 * return the newest rows in ascending order, and retention prunes by count and then by age. It
 * also checks that a span handle nobody disposed is finished by its finalizer, and that an
 * exported diagnostic bundle hides the home folder and the user name. Each test gets its own store
 * file; Dispose releases the store before deleting the folder.
 */
using System.Text.Json;
using IceWhisper.Core.Observability;

namespace IceWhisper.Tests;

public sealed class ObservabilityTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    private readonly ObservabilityStore _store;

    public ObservabilityTests()
    {
        _store = new ObservabilityStore(_temp.File("observability.sqlite3"));
    }

    public void Dispose()
    {
        _store.Dispose();
        _temp.Dispose();
    }

    [Fact]
    public void ServiceStoresBreadcrumbsErrorsAndSpansAndClearEmptiesTheStore()
    {
        using var service = new ObservabilityService(store: _store);
        service.AddBreadcrumb(BreadcrumbCategory.Audio, BreadcrumbLevel.Info, "hotkey pressed");
        // An error captured without a domain is recorded as "Uncaught", with the exception's type
        // name as its code.
        service.CaptureError(new InvalidOperationException("decoder failed"), new Dictionary<string, string> { ["model"] = "parakeet" });
        service.CaptureSpan("transcribe", 42.5, status: SpanStatus.Error);

        var error = Assert.Single(service.GetRecentErrorRecords());
        Assert.Equal("Uncaught", error.Payload.ErrorDomain);
        Assert.Equal("InvalidOperationException", error.Payload.ErrorCode);
        Assert.Equal("parakeet", error.Payload.Context["model"]);
        // Breadcrumbs added before an error are copied into that error's payload.
        Assert.Equal("hotkey pressed", Assert.Single(error.Payload.Breadcrumbs).Message);
        Assert.Equal(ObservabilityEventType.Error, error.Envelope.Type);

        var span = Assert.Single(service.GetRecentSpanRecords()).Payload;
        Assert.Equal(("transcribe", 42.5, SpanStatus.Error), (span.OperationName, span.DurationMs, span.Status));

        Assert.Equal("hotkey pressed", Assert.Single(service.GetRecentBreadcrumbs()).Message);
        var storedCrumb = Assert.Single(_store.Query(ObservabilityEventType.Breadcrumb, 10));
        // A breadcrumb is also stored as its own row, read back with the store's serializer
        // options.
        Assert.Equal("hotkey pressed", JsonSerializer.Deserialize<Breadcrumb>(storedCrumb.PayloadJson, ObservabilityStore.SerializerOptions)!.Message);

        service.Clear();
        // Clear must empty the table for every event type, not only errors.
        foreach (var type in Enum.GetValues<ObservabilityEventType>())
        {
            Assert.Empty(_store.Query(type, 10));
        }

        Assert.Empty(service.GetRecentBreadcrumbs());
    }

    [Fact]
    public void QueryReturnsTheNewestOldestFirstAndRetentionDropsByCountThenByAge()
    {
        using var service = new ObservabilityService(store: _store);
        for (var i = 0; i < 5; i++)
        {
            service.CaptureSpan($"op{i}", i);
        }

        // Limit 2 returns the two newest spans, the older of them first.
        Assert.Equal(new[] { "op3", "op4" }, service.GetRecentSpanRecords(2).Select(r => r.Payload.OperationName));

        // The count limit of 3 keeps op2 to op4.
        _store.ApplyRetention(retentionDays: 30, maxEvents: 3);
        Assert.Equal(new[] { "op2", "op3", "op4" }, service.GetRecentSpanRecords().Select(r => r.Payload.OperationName));

        // A retention of zero days puts the cut-off at now, so every stored row is older.
        _store.ApplyRetention(retentionDays: 0, maxEvents: 100);
        Assert.Empty(_store.Query(ObservabilityEventType.Span, 10));
    }

    [Fact]
    public void AHandleNeverDisposedIsFinishedByItsFinalizerEvenWhenTheCallbackThrows()
    {
        var finished = 0;
        // The callback counts each finish and then throws, so the test shows that the finalizer
        // absorbs the exception.
        var tracer = new SpanTracer(_ =>
        {
            Interlocked.Increment(ref finished);
            throw new ObjectDisposedException("store");
        });
        // NoInlining stops the handle from staying alive in this frame, so a forced collection can
        // run its finalizer.
        StartAndDrop(tracer);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The finish runs once, and the active count drops to zero even though the callback threw.
        Assert.Equal((1, 0), (finished, tracer.ActiveSpanCount));

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void StartAndDrop(SpanTracer tracer) => tracer.StartSpan("leaked");
    }

    [Fact]
    public void ExportedBundleMasksHomeFolderAndUserName()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        using var service = new ObservabilityService(store: _store);
        // The message contains both the home path and the user name.
        service.CaptureError(new IOException($"cannot open {Path.Combine(home, "models", "vad.onnx")} for {Environment.UserName}"));

        var bundlePath = _temp.File("bundle/diagnostics.json");
        // A settings value equal to the home folder must be masked as well.
        var bundle = new DiagnosticBundleExporter(_store).Export(bundlePath, new Dictionary<string, string> { ["modelsDir"] = home });

        var json = File.ReadAllText(bundlePath);
        Assert.DoesNotContain(home, json, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain(Environment.UserName, json, StringComparison.OrdinalIgnoreCase);
        // The home folder is replaced with "~".
        Assert.StartsWith("cannot open ~", Assert.Single(bundle.Errors).Message);
        Assert.Equal("~", bundle.Settings["modelsDir"]);
    }
}
