/*
 * Builds a diagnostic bundle from the observability store. It reads capped batches of error, span,
 * crash and breadcrumb rows, deserializes each JSON payload, and drops rows that fail to parse.
 * Every text field then passes through one masking routine that hides the home directory, user
 * name and machine name. MakeBundle assembles the bundle, Export writes it to disk as indented
 * JSON, and the static helpers serialize a bundle or turn its summary into a prefilled issue URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IceWhisper.Core.Observability;

public sealed class DiagnosticBundleExporter
{
    private readonly ObservabilityStore _store;
    private readonly Func<DeviceContext> _contextProvider;
    private readonly string _homeDirectory;
    private readonly string _userName;
    private readonly string _machineName;

    /// <summary>
    /// Copies the store's serializer options so exported JSON uses the same settings as stored
    /// payloads, adding only indentation.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJsonOptions = new(ObservabilityStore.SerializerOptions)
    {
        WriteIndented = true
    };

    public DiagnosticBundleExporter(ObservabilityStore store, Func<DeviceContext>? contextProvider = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Without a provider, device details come from DeviceContext.Current, called on each
        // MakeBundle.
        _contextProvider = contextProvider ?? (() => DeviceContext.Current("unknown", "unknown"));
        // These three values are read once here and used by Sanitize for every string, so later
        // environment changes are not reflected.
        _homeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _userName = Environment.UserName;
        _machineName = Environment.MachineName;
    }

    public DiagnosticBundle MakeBundle(IReadOnlyDictionary<string, string>? settings = null)
    {
        var context = _contextProvider();
        // Each query caps its row count, and rows that fail to deserialize are dropped, so the
        // bundle can hold fewer items than these limits.
        var errorRows = _store.Query(ObservabilityEventType.Error, 500);
        var spanRows = _store.Query(ObservabilityEventType.Span, 1000);
        var crashRows = _store.Query(ObservabilityEventType.Crash, 100);
        var breadcrumbRows = _store.Query(ObservabilityEventType.Breadcrumb, 100);

        var errors = errorRows.Select(row => DeserializePayload<ErrorEvent>(row.PayloadJson))
            .Where(payload => payload is not null)
            .Select(payload => Sanitize(payload!))
            .ToList();

        var spans = spanRows.Select(row => DeserializePayload<SpanEvent>(row.PayloadJson))
            .Where(payload => payload is not null)
            .Select(payload => Sanitize(payload!))
            .ToList();

        var breadcrumbs = breadcrumbRows.Select(row => DeserializePayload<Breadcrumb>(row.PayloadJson))
            .Where(payload => payload is not null)
            .Select(payload => Sanitize(payload!))
            .ToList();

        // With no standalone breadcrumb rows, this falls back to the trails attached to errors,
        // flattened in error order and cut to the last 100. These are already masked because the
        // errors were sanitized above.
        var recentBreadcrumbs = breadcrumbs.Count == 0
            ? errors.SelectMany(error => error.Breadcrumbs).TakeLast(100).ToList()
            : breadcrumbs;

        // ParseCrashPayload also accepts rows whose payload is a bare JSON string.
        var crashes = crashRows.Select(row => ParseCrashPayload(row))
            .Where(payload => payload is not null)
            .Select(payload => Sanitize(payload!))
            .ToList();

        // Only values are masked and keys are copied unchanged. A null settings argument yields an
        // empty dictionary, not null.
        var safeSettings = new Dictionary<string, string>(StringComparer.Ordinal);
        if (settings is not null)
        {
            foreach (var entry in settings)
            {
                safeSettings[entry.Key] = Sanitize(entry.Value);
            }
        }

        return new DiagnosticBundle(
            ExportedAt: DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            AppVersion: Sanitize(context.AppVersion),
            BuildNumber: Sanitize(context.BuildNumber),
            Platform: Sanitize(context.Platform),
            OsVersion: Sanitize(context.OsVersion),
            DeviceModel: Sanitize(context.DeviceModel),
            Errors: errors,
            Spans: spans,
            Crashes: crashes,
            RecentBreadcrumbs: recentBreadcrumbs,
            Settings: safeSettings);
    }

    public DiagnosticBundle Export(string outputPath, IReadOnlyDictionary<string, string>? settings = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // A bare file name gives an empty directory, so nothing is created and the file is written
        // relative to the current working directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var bundle = MakeBundle(settings);
        var json = JsonSerializer.Serialize(bundle, ExportJsonOptions);
        // This overwrites any existing file. The bundle is returned so callers can reuse it, for
        // example to build an issue URL, without querying the store again.
        File.WriteAllText(outputPath, json);
        return bundle;
    }

    public string SanitizePath(string value) => Sanitize(value);

    public static string SerializeBundle(DiagnosticBundle bundle) => JsonSerializer.Serialize(bundle, ExportJsonOptions);

    public static string BuildGitHubIssueUrl(DiagnosticBundle bundle, string bundlePath, string repositoryUrl = "https://github.com/peldemex/icewhisper/issues/new")
    {
        var errors = bundle.Errors;
        // Only the first error in the list is named, as domain.code. With no errors the summary
        // reads none.
        var topError = errors.Count > 0
            ? $"{errors[0].ErrorDomain}.{errors[0].ErrorCode}"
            : "none";

        var title = $"Diagnostic Report - {bundle.Platform} v{bundle.AppVersion}";
        // The body carries only summary counts and the local path, not the JSON itself, which the
        // user is asked to paste.
        var body = "## Diagnostic Summary\n" +
            $"- Platform: {bundle.Platform}\n" +
            $"- App Version: {bundle.AppVersion} ({bundle.BuildNumber})\n" +
            $"- OS: {bundle.OsVersion}\n" +
            $"- Device: {bundle.DeviceModel}\n" +
            $"- Exported At: {bundle.ExportedAt}\n" +
            $"- Errors: {bundle.Errors.Count}\n" +
            $"- Spans: {bundle.Spans.Count}\n" +
            $"- Breadcrumbs: {bundle.RecentBreadcrumbs.Count}\n" +
            $"- Top Error: {topError}\n" +
            $"- Local Bundle Path: {bundlePath}\n\n" +
            "Please attach or paste the diagnostic JSON from clipboard.";

        // Title and body are percent-escaped, but repositoryUrl is used as given and joined with
        // '?', so it should carry no query string of its own.
        return $"{repositoryUrl}?title={Uri.EscapeDataString(title)}&body={Uri.EscapeDataString(body)}";
    }

    private T? DeserializePayload<T>(string payload) where T : class
    {
        try
        {
            // Deserialize returns null for a JSON null literal, and exceptions are caught below,
            // so callers see null in both cases and filter those rows out.
            return JsonSerializer.Deserialize<T>(payload, ObservabilityStore.SerializerOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Diagnostic bundle payload deserialization failed for type {Type}.", typeof(T).Name);
            return null;
        }
    }

    private ErrorEvent Sanitize(ErrorEvent payload)
    {
        // Nested breadcrumbs and context values are masked too, while context keys and the fatal
        // flag are kept.
        var breadcrumbs = payload.Breadcrumbs.Select(Sanitize).ToArray();
        var context = payload.Context.ToDictionary(entry => entry.Key, entry => Sanitize(entry.Value), StringComparer.Ordinal);
        return new ErrorEvent(
            ErrorDomain: Sanitize(payload.ErrorDomain),
            ErrorCode: Sanitize(payload.ErrorCode),
            Message: Sanitize(payload.Message),
            StackTrace: payload.StackTrace is null ? null : Sanitize(payload.StackTrace),
            IsFatal: payload.IsFatal,
            Breadcrumbs: breadcrumbs,
            Context: context);
    }

    private SpanEvent Sanitize(SpanEvent payload)
    {
        // Only the operation name and tag values are masked; identifiers, timing and status pass
        // through unchanged.
        var tags = payload.Tags.ToDictionary(entry => entry.Key, entry => Sanitize(entry.Value), StringComparer.Ordinal);
        return new SpanEvent(
            SpanId: payload.SpanId,
            ParentSpanId: payload.ParentSpanId,
            OperationName: Sanitize(payload.OperationName),
            StartTime: payload.StartTime,
            EndTime: payload.EndTime,
            DurationMs: payload.DurationMs,
            Status: payload.Status,
            Tags: tags);
    }

    private Breadcrumb Sanitize(Breadcrumb payload)
    {
        IReadOnlyDictionary<string, string>? sanitizedData = null;
        // A null Data stays null rather than becoming an empty dictionary.
        if (payload.Data is not null)
        {
            sanitizedData = payload.Data.ToDictionary(entry => entry.Key, entry => Sanitize(entry.Value), StringComparer.Ordinal);
        }

        return payload with
        {
            Message = Sanitize(payload.Message),
            Data = sanitizedData
        };
    }

    private CrashEvent? ParseCrashPayload(StoredEvent row)
    {
        // A structured crash record is tried first. A payload that is a bare JSON string fails
        // this parse and is handled below.
        var crash = DeserializePayload<CrashEvent>(row.PayloadJson);
        if (crash is not null)
        {
            return crash;
        }

        var rawCrash = DeserializePayload<string>(row.PayloadJson);
        if (rawCrash is not null)
        {
            // The raw text is the only information available, so it fills both the message and the
            // stack trace, and the crash is marked as terminating.
            return new CrashEvent(
                Source: "legacy",
                ExceptionType: "Unknown",
                ExceptionMessage: rawCrash,
                StackTrace: rawCrash,
                IsTerminating: true,
                Threads: Array.Empty<string>(),
                BinaryImages: Array.Empty<string>(),
                LastBreadcrumbs: Array.Empty<Breadcrumb>());
        }

        return null;
    }

    private CrashEvent Sanitize(CrashEvent payload)
    {
        return payload with
        {
            Source = Sanitize(payload.Source),
            ExceptionType = Sanitize(payload.ExceptionType),
            ExceptionMessage = Sanitize(payload.ExceptionMessage),
            StackTrace = Sanitize(payload.StackTrace),
            Threads = payload.Threads.Select(Sanitize).ToArray(),
            BinaryImages = payload.BinaryImages.Select(Sanitize).ToArray(),
            LastBreadcrumbs = payload.LastBreadcrumbs.Select(Sanitize).ToArray()
        };
    }

    /// <summary>
    /// The home directory is replaced first. With a home of /home/dev, '/home/dev/app.log' becomes
    /// '~/app.log'. If the user name dev were replaced first, the home path would no longer match
    /// and the result would be '/home/[USER]/app.log'. All matches ignore case, and null or empty
    /// input is returned unchanged.
    /// </summary>
    private string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var output = value;
        if (!string.IsNullOrEmpty(_homeDirectory))
        {
            output = output.Replace(_homeDirectory, "~", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrEmpty(_userName))
        {
            output = output.Replace(_userName, "[USER]", StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrEmpty(_machineName))
        {
            output = output.Replace(_machineName, "[HOST]", StringComparison.OrdinalIgnoreCase);
        }

        return output;
    }
}
