/*
 * Shows recent diagnostics in three bound collections: errors, per-operation timing summaries and
 * breadcrumbs. After construction, Initialize must be called with the observability service, an
 * optional store and an optional settings provider, and it loads data at once. Refresh prefers the
 * store, deserializing each stored row's JSON and dropping rows that fail to parse. It falls back
 * to the service's typed records only when no store was supplied. Export and issue reporting both
 * need the store and write a bundle through the exporter, and every action reports its outcome in
 * the status text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using IceWhisper.Core.Observability;
using Microsoft.Win32;

namespace IceWhisper.UI;

public partial class DiagnosticsTab : UserControl
{
    /// <summary>
    /// These stay null until Initialize runs, so each handler checks the one it needs before
    /// acting.
    /// </summary>
    private IObservabilityService? _observability;
    private ObservabilityStore? _store;
    private Func<IReadOnlyDictionary<string, string>>? _settingsSnapshotProvider;

    /// <summary>
    /// Typed as object so the private row records can be exposed; every Refresh clears and refills
    /// all three.
    /// </summary>
    public ObservableCollection<object> ErrorRows { get; } = new();
    public ObservableCollection<object> PerformanceRows { get; } = new();
    public ObservableCollection<object> BreadcrumbRows { get; } = new();

    public DiagnosticsTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Store and settings provider are optional; without a store, Export and Report Issue only set
    /// a status message. Refresh runs immediately so the tab is populated as soon as it is wired
    /// up.
    /// </summary>
    public void Initialize(
        IObservabilityService observability,
        ObservabilityStore? store = null,
        Func<IReadOnlyDictionary<string, string>>? settingsSnapshotProvider = null)
    {
        _observability = observability;
        _store = store;
        _settingsSnapshotProvider = settingsSnapshotProvider;

        Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Clearing goes through the service even when a store exists; the following Refresh then
    /// reloads from whichever source is available.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_observability is null)
        {
            SetStatus("Diagnostics service unavailable.");
            return;
        }

        // Any answer other than Yes, including closing the box, cancels without touching the data.
        if (MessageBox.Show(
                "Delete all locally stored diagnostics data?",
                "IceWhisper Diagnostics",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _observability.Clear();
        Refresh();
        SetStatus("Diagnostics cleared.");
    }

    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null)
        {
            SetStatus("Diagnostics store unavailable.");
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export IceWhisper Diagnostic Report",
                FileName = $"icewhisper-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".json",
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool; only true proceeds, and a cancel leaves the
            // status text unchanged.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            var exporter = new DiagnosticBundleExporter(_store, null);
            var settingsSnapshot = BuildSettingsSnapshot();
            exporter.Export(dialog.FileName, settingsSnapshot);
            // The status shows the path as returned by SanitizePath, not the raw dialog path.
            SetStatus($"Diagnostic report exported to {exporter.SanitizePath(dialog.FileName)}");
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to export diagnostic report: {ex.Message}");
        }
    }

    private void ReportIssue_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null)
        {
            SetStatus("Diagnostics store unavailable.");
            return;
        }

        try
        {
            var exporter = new DiagnosticBundleExporter(_store, null);
            // Uses the same timestamped name pattern as Export, but under the system temp folder
            // with no user prompt.
            var tempPath = Path.Combine(Path.GetTempPath(), $"icewhisper-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            DiagnosticBundle bundle = exporter.Export(tempPath, BuildSettingsSnapshot());
            string sanitizedPath = exporter.SanitizePath(tempPath);

            // The issue URL is built from the bundle and the sanitized path, so the raw temp path
            // is not placed in the link.
            string issueUrl = DiagnosticBundleExporter.BuildGitHubIssueUrl(
                bundle,
                sanitizedPath,
                "https://github.com/peldemex/icewhisper/issues/new");

            // The full serialized bundle goes to the clipboard before the browser opens, so it can
            // be pasted into the issue form.
            Clipboard.SetText(DiagnosticBundleExporter.SerializeBundle(bundle));

            // UseShellExecute must be true for a URL to be handed to the default browser; without
            // it the start attempt fails and the catch reports it.
            Process.Start(new ProcessStartInfo
            {
                FileName = issueUrl,
                UseShellExecute = true
            });

            SetStatus($"Prepared report at {sanitizedPath} and opened GitHub issue page.");
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to prepare GitHub issue: {ex.Message}");
        }
    }

    /// <summary>
    /// Collections are cleared first so rows from a previous source or load never mix with new
    /// ones.
    /// </summary>
    private void Refresh()
    {
        ErrorRows.Clear();
        PerformanceRows.Clear();
        BreadcrumbRows.Clear();

        if (_store is not null)
        {
            RefreshFromStore(_store);
            SetStatus("Loaded from local observability store.");
            return;
        }

        if (_observability is null)
        {
            SetStatus("Diagnostics service unavailable.");
            return;
        }

        RefreshFromService(_observability);
        SetStatus("Diagnostics service snapshot (store unavailable).");
    }

    private void RefreshFromStore(ObservabilityStore store)
    {
        // Materialized to a list because the breadcrumb fallback below reuses these parsed
        // records.
        List<ErrorEventRecord> errorRecords = store.Query(ObservabilityEventType.Error, 100)
            .Select(ParseErrorEventRecord)
            .Where(record => record is not null)
            .Select(record => record!)
            .ToList();

        foreach (var record in errorRecords)
        {
            ErrorRows.Add(ToErrorRow(record.Envelope.Timestamp, record.Payload));
        }

        // Span payloads are grouped by operation name with ordinal, case-sensitive comparison, so
        // "Load" and "load" form separate rows.
        var performanceRows = store.Query(ObservabilityEventType.Span, 500)
            .Select(row => Deserialize<SpanEvent>(row.PayloadJson))
            .Where(payload => payload is not null)
            .Select(payload => payload!)
            .GroupBy(payload => payload.OperationName, StringComparer.Ordinal)
            .Select(group =>
            {
                double[] durations = group
                    .Select(payload => payload.DurationMs)
                    .OrderBy(value => value)
                    .ToArray();
                double average = durations.Length == 0 ? 0d : durations.Average();
                // Nearest-rank percentile on the sorted durations: with 10 values, 9 * 0.95 = 8.55
                // rounds to 9, the largest; with 20, 19 * 0.95 = 18.05 gives index 18. For one
                // value the index is 0.
                int index = (int)Math.Round((durations.Length - 1) * 0.95);
                // The clamp and length checks keep an empty array at index 0 and a p95 of 0,
                // although GroupBy never yields an empty group.
                index = Math.Clamp(index, 0, Math.Max(0, durations.Length - 1));
                double p95 = durations.Length == 0 ? 0d : durations[index];

                // Invariant "F1" formatting gives one decimal with a dot on every locale, for
                // example 12.345 becomes "12.3".
                return new PerformanceRow(
                    OperationName: group.Key,
                    Count: durations.Length,
                    AverageMs: average.ToString("F1", CultureInfo.InvariantCulture),
                    P95Ms: p95.ToString("F1", CultureInfo.InvariantCulture));
            })
            .OrderBy(row => row.OperationName, StringComparer.Ordinal)
            .ToList();

        foreach (var row in performanceRows)
        {
            PerformanceRows.Add(row);
        }

        var storedBreadcrumbs = store.Query(ObservabilityEventType.Breadcrumb, 100)
            .Select(row => Deserialize<Breadcrumb>(row.PayloadJson))
            .Where(payload => payload is not null)
            .Select(payload => payload!)
            .Select(ToBreadcrumbRow)
            .ToList();

        // When the store holds no breadcrumb events, the trails embedded in error payloads are
        // used instead. They are concatenated in error-record order, and only the last 100 are
        // kept.
        if (storedBreadcrumbs.Count > 0)
        {
            foreach (var row in storedBreadcrumbs)
            {
                BreadcrumbRows.Add(row);
            }
        }
        else
        {
            foreach (var row in errorRecords
                         .SelectMany(record => record.Payload.Breadcrumbs)
                         .TakeLast(100)
                         .Select(ToBreadcrumbRow))
            {
                BreadcrumbRows.Add(row);
            }
        }
    }

    /// <summary>
    /// Service records are already typed, so no parsing is needed; the timing aggregation repeats
    /// the store path's formula.
    /// </summary>
    private void RefreshFromService(IObservabilityService observability)
    {
        foreach (var record in observability.GetRecentErrorRecords(100))
        {
            ErrorRows.Add(ToErrorRow(record.Envelope.Timestamp, record.Payload));
        }

        var performanceRows = observability.GetRecentSpanRecords(500)
            .GroupBy(record => record.Payload.OperationName, StringComparer.Ordinal)
            .Select(group =>
            {
                double[] durations = group
                    .Select(record => record.Payload.DurationMs)
                    .OrderBy(value => value)
                    .ToArray();
                double average = durations.Length == 0 ? 0d : durations.Average();
                int index = (int)Math.Round((durations.Length - 1) * 0.95);
                index = Math.Clamp(index, 0, Math.Max(0, durations.Length - 1));
                double p95 = durations.Length == 0 ? 0d : durations[index];

                return new PerformanceRow(
                    OperationName: group.Key,
                    Count: durations.Length,
                    AverageMs: average.ToString("F1", CultureInfo.InvariantCulture),
                    P95Ms: p95.ToString("F1", CultureInfo.InvariantCulture));
            })
            .OrderBy(row => row.OperationName, StringComparer.Ordinal)
            .ToList();

        foreach (var row in performanceRows)
        {
            PerformanceRows.Add(row);
        }

        foreach (var breadcrumb in observability.GetRecentBreadcrumbs(100))
        {
            BreadcrumbRows.Add(ToBreadcrumbRow(breadcrumb));
        }
    }

    private ErrorRow ToErrorRow(string timestamp, ErrorEvent payload)
    {
        var trail = payload.Breadcrumbs.Select(ToBreadcrumbRow).ToList();
        // Context pairs are sorted by key ordinally and joined, for example {b=2, a=1} becomes
        // "a=1, b=2"; an empty context shows "n/a".
        string context = payload.Context.Count == 0
            ? "n/a"
            : string.Join(", ", payload.Context
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"{pair.Key}={pair.Value}"));

        // A null, empty or whitespace-only stack trace is shown as "n/a".
        string stackTrace = string.IsNullOrWhiteSpace(payload.StackTrace) ? "n/a" : payload.StackTrace!;

        return new ErrorRow(
            Timestamp: timestamp,
            Domain: payload.ErrorDomain,
            Code: payload.ErrorCode,
            IsFatal: payload.IsFatal,
            Message: payload.Message,
            BreadcrumbCount: trail.Count,
            ContextSummary: context,
            StackTrace: stackTrace,
            BreadcrumbTrail: trail);
    }

    private static BreadcrumbRow ToBreadcrumbRow(Breadcrumb breadcrumb)
    {
        return new BreadcrumbRow(
            Timestamp: breadcrumb.Timestamp,
            Category: breadcrumb.Category.ToString(),
            Level: breadcrumb.Level.ToString(),
            Message: breadcrumb.Message);
    }

    /// <summary>
    /// Both the envelope and payload JSON must parse, otherwise null is returned and the caller
    /// filters the row out.
    /// </summary>
    private static ErrorEventRecord? ParseErrorEventRecord(StoredEvent row)
    {
        ObservabilityEnvelope? envelope = Deserialize<ObservabilityEnvelope>(row.EnvelopeJson);
        ErrorEvent? payload = Deserialize<ErrorEvent>(row.PayloadJson);
        if (envelope is null || payload is null)
        {
            return null;
        }

        return new ErrorEventRecord(envelope, payload);
    }

    /// <summary>
    /// Any deserialization exception is swallowed and yields null, so one malformed row cannot
    /// break a refresh. It uses the serializer options object that the store exposes.
    /// </summary>
    private static T? Deserialize<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, ObservabilityStore.SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing provider, or one that returns null, gives an empty ordinal dictionary, so the
    /// exporter always receives a non-null snapshot.
    /// </summary>
    private IReadOnlyDictionary<string, string> BuildSettingsSnapshot()
    {
        return _settingsSnapshotProvider?.Invoke()
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// BreadcrumbCount is set by ToErrorRow to the length of BreadcrumbTrail.
    /// </summary>
    private sealed record ErrorRow(
        string Timestamp,
        string Domain,
        string Code,
        bool IsFatal,
        string Message,
        int BreadcrumbCount,
        string ContextSummary,
        string StackTrace,
        IReadOnlyList<BreadcrumbRow> BreadcrumbTrail);

    /// <summary>
    /// Average and p95 are kept as preformatted strings, so sorting on them is textual rather than
    /// numeric.
    /// </summary>
    private sealed record PerformanceRow(
        string OperationName,
        int Count,
        string AverageMs,
        string P95Ms);

    private sealed record BreadcrumbRow(
        string Timestamp,
        string Category,
        string Level,
        string Message);

    /// <summary>
    /// Pairs the parsed envelope with its payload, so error rows take their timestamp from the
    /// envelope.
    /// </summary>
    private sealed record ErrorEventRecord(
        ObservabilityEnvelope Envelope,
        ErrorEvent Payload);
}
