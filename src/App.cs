/*
 * On launch with command-line arguments, runs the transcription CLI and exits with its code.
 * Otherwise it first sets up rolling file logging, a SQLite-backed observability store and global
 * exception hooks, and then enforces a single instance through a named mutex. Next it loads
 * settings and resolves the selected model, with a fallback id. It shows onboarding when the model
 * fails validation or onboarding is incomplete, then starts the tray host, which keeps the app
 * alive. Observability retention runs at startup, hourly on the dispatcher, and once more during
 * exit, and OnExit tears things down roughly in reverse order of creation.
 */
using System.Windows;
using System.Threading;
using IceWhisper.Cli;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.Observability;
using IceWhisper.Platform;
using IceWhisper.UI;
using IceWhisper.UI.Themes;
using Serilog;

namespace IceWhisper;

public partial class App : Application
{
    private Mutex? _instanceMutex;
    private TrayAppHost? _trayHost;
    private Serilog.ILogger? _logger;
    private ObservabilityStore? _observabilityStore;
    private IObservabilityService? _observability;
    private System.Windows.Threading.DispatcherTimer? _observabilityRetentionTimer;
    /// <summary>
    /// Yields unknown version values until InitializeObservability replaces it. The exception hooks
    /// capture whatever delegate is set when they are registered, so registration must follow
    /// initialization.
    /// </summary>
    private Func<DeviceContext> _deviceContextProvider = () => DeviceContext.Current("unknown", "unknown");

    protected override void OnStartup(StartupEventArgs e)
    {
        // Any argument switches to CLI mode: none of the logging, observability or tray setup
        // below runs, and OnExit finds those fields null.
        if (e.Args.Length > 0)
        {
            int exitCode = TranscriptionCli.Run(e.Args, Console.Out, Console.Error);
            Shutdown(exitCode);
            return;
        }

        _logger = ConfigureLogging();
        InitializeObservability();
        StartObservabilityRetentionTimer();
        RegisterGlobalExceptionLogging(
            this,
            _logger,
            _observability,
            _observabilityStore,
            _deviceContextProvider);

        // initiallyOwned only takes effect when this call creates the mutex. If the name already
        // exists, isNewInstance is false and this process does not own it, so the mutex is
        // disposed and cleared here to keep OnExit from releasing a mutex it never acquired.
        _instanceMutex = new Mutex(initiallyOwned: true, "IceWhisper.Windows.App", out bool isNewInstance);
        if (!isNewInstance)
        {
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);
        ThemeManager.Initialize();
        // Under the default shutdown mode, closing the onboarding dialog, the only window at that
        // point, would end the app before the tray host exists. From here the app ends only
        // through a Shutdown call.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var bootstrap = new ModelBootstrapService(_logger);
        var onboardingState = new OnboardingStateService();
        var settings = new AppSettingsStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IceWhisper",
            "Settings",
            "app-settings.json")).Load();
        // A blank or whitespace id in saved settings falls back to the default model id.
        var selectedModelId = string.IsNullOrWhiteSpace(settings.Model.SelectedModelId)
            ? "parakeet-tdt-0.6b"
            : settings.Model.SelectedModelId;

        IceWhisper.Core.Configuration.ModelRegistryEntry selectedModel;
        try
        {
            // Any exception while resolving the saved id falls back to the default entry.
            selectedModel = ModelManager.ResolveRegistryEntry(selectedModelId);
        }
        catch
        {
            selectedModel = ModelManager.ResolveRegistryEntry("parakeet-tdt-0.6b");
        }

        bootstrap.EnsureBundledAssetsInModelsDirectory();
        // WhisperNet models are validated by their registry id. Every other engine type goes
        // through the bootstrap's own resolution, which is not given the selected id.
        bool hasModel = selectedModel.EngineType == AsrEngineType.WhisperNet
            ? bootstrap.TryValidateWhisperModel(selectedModel.Id, out _, out _)
            : bootstrap.TryResolveAndValidate(out _, out _);
        if (!hasModel || !onboardingState.IsCompleted())
        {
            var onboardingWindow = new OnboardingWindow(bootstrap, onboardingState, _logger);
            bool? result = onboardingWindow.ShowDialog();
            // Anything other than true, including null, shuts down without ever creating the tray
            // host.
            if (result != true)
            {
                Shutdown();
                return;
            }
        }

        // The tray host shares the same logger and store, so OnExit disposes it before the store.
        _trayHost = new TrayAppHost(_logger, _observability, _observabilityStore);
        _trayHost.Initialize();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Teardown order matters here. The tray host goes before the store it uses, the timer
        // stops before the final retention pass, and retention runs before the store is disposed.
        // Logging is flushed last so earlier steps can still write.
        ThemeManager.Shutdown();
        _trayHost?.Dispose();
        _trayHost = null;
        _observabilityRetentionTimer?.Stop();
        _observabilityRetentionTimer = null;
        ApplyObservabilityRetention();
        _observabilityStore?.Dispose();
        _observabilityStore = null;
        _observability = null;
        // Only non-null when this process created the mutex. Releasing it lets a later launch
        // start as the single instance.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        Serilog.Log.CloseAndFlush();
        _logger = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Writes Information and above to files under the local app data Logs folder, starting a new
    /// file each day and keeping 14. The sink adds the period to the file name, and shared lets
    /// other processes write the same file. Assigning the static Log.Logger lets CloseAndFlush in
    /// OnExit flush this logger.
    /// </summary>
    private static Serilog.ILogger ConfigureLogging()
    {
        var appLogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IceWhisper",
            "Logs");
        Directory.CreateDirectory(appLogFolder);

        var logFilePath = Path.Combine(appLogFolder, "icewhisper-.log");
        var logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                path: logFilePath,
                shared: true,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        Serilog.Log.Logger = logger;
        return logger;
    }

    private void InitializeObservability()
    {
        var appDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IceWhisper");
        var dbPath = Path.Combine(appDirectory, "observability.sqlite3");
        // The store is created and trimmed by retention before the service exists, so old events
        // are pruned before new ones are captured.
        _observabilityStore = new ObservabilityStore(dbPath);
        ApplyObservabilityRetention();

        var appVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
        var buildNumber = typeof(App).Assembly.GetName().Version?.Revision.ToString() ?? "0";
        _deviceContextProvider = () => DeviceContext.Current(appVersion, buildNumber);
        // ownsStore false leaves disposing the store to OnExit. The 100-breadcrumb capacity
        // matches the limit the exception hooks read back.
        _observability = new ObservabilityService(
            breadcrumbCapacity: 100,
            store: _observabilityStore,
            contextProvider: _deviceContextProvider,
            ownsStore: false);
    }

    private void StartObservabilityRetentionTimer()
    {
        // Stopping any existing timer first keeps a repeated call from leaving two hourly timers
        // running.
        _observabilityRetentionTimer?.Stop();
        // A DispatcherTimer ticks on the UI thread, so the hourly retention pass runs there.
        _observabilityRetentionTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };
        _observabilityRetentionTimer.Tick += (_, _) => ApplyObservabilityRetention();
        _observabilityRetentionTimer.Start();
    }

    private void ApplyObservabilityRetention()
    {
        // No-op when no store exists, as in CLI mode.
        if (_observabilityStore is null)
        {
            return;
        }

        // Failures become warnings rather than exceptions, because this runs from a timer tick and
        // during exit.
        try
        {
            _observabilityStore.ApplyRetention(retentionDays: 30, maxEvents: 10000);
        }
        catch (Exception exception)
        {
            _logger?.Warning(exception, "Failed to apply observability retention policy.");
        }
    }

    /// <summary>
    /// Installs three hooks. Each one logs the exception, reports it to the observability service,
    /// and persists a crash event with the latest 100 breadcrumbs. A null store or provider still
    /// leaves logging and reporting in place.
    /// </summary>
    private static void RegisterGlobalExceptionLogging(
        System.Windows.Application app,
        Serilog.ILogger logger,
        IObservabilityService? observability,
        ObservabilityStore? store = null,
        Func<DeviceContext>? contextProvider = null)
    {
        var resolvedContextProvider = contextProvider ?? (() => DeviceContext.Current("unknown", "unknown"));
        app.DispatcherUnhandledException += (_, eventArgs) =>
        {
            logger.Error(eventArgs.Exception, "Unhandled dispatcher exception.");
            observability?.CaptureError(eventArgs.Exception, isFatal: true);
            CaptureCrashEvent(
                logger,
                store,
                resolvedContextProvider,
                source: "DispatcherUnhandledException",
                eventArgs.Exception,
                isTerminating: true,
                observability?.GetRecentBreadcrumbs(limit: 100) ?? Array.Empty<Breadcrumb>());
            // Marking the exception handled keeps the app running even though the event is
            // recorded as terminating. A startup failure with neither the tray host nor a window
            // (onboarding) up is left unhandled, so the process ends and frees the
            // single-instance mutex instead of staying alive with no tray icon.
            eventArgs.Handled = app is App { _trayHost: not null } || app.Windows.Count > 0;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // Non-Exception throw objects are ignored entirely, not even logged. IsTerminating
            // comes from the runtime.
            if (eventArgs.ExceptionObject is Exception exception)
            {
                logger.Fatal(exception, "Unhandled AppDomain exception.");
                observability?.CaptureError(exception, isFatal: true);
                CaptureCrashEvent(
                    logger,
                    store,
                    resolvedContextProvider,
                    source: "AppDomainUnhandledException",
                    exception,
                    isTerminating: eventArgs.IsTerminating,
                    observability?.GetRecentBreadcrumbs(limit: 100) ?? Array.Empty<Breadcrumb>());
            }
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            logger.Error(eventArgs.Exception, "Unobserved task exception.");
            observability?.CaptureError(eventArgs.Exception, isFatal: true);
            CaptureCrashEvent(
                logger,
                store,
                resolvedContextProvider,
                source: "TaskSchedulerUnobservedTaskException",
                eventArgs.Exception,
                isTerminating: false,
                observability?.GetRecentBreadcrumbs(limit: 100) ?? Array.Empty<Breadcrumb>());
            // Marking the exception observed stops it from escalating further, which is why the
            // crash record says non-terminating.
            eventArgs.SetObserved();
        };
    }

    /// <summary>
    /// Persists nothing when there is no store. By then, callers have already logged and reported
    /// the exception.
    /// </summary>
    private static void CaptureCrashEvent(
        Serilog.ILogger logger,
        ObservabilityStore? store,
        Func<DeviceContext> contextProvider,
        string source,
        Exception exception,
        bool isTerminating,
        IReadOnlyList<Breadcrumb> breadcrumbs)
    {
        if (store is null)
        {
            return;
        }

        var context = contextProvider();
        // Each crash gets a fresh GUID id and a UTC timestamp in round-trip "O" format with
        // invariant culture, so stored values read the same under any locale.
        var envelope = new ObservabilityEnvelope(
            EventId: Guid.NewGuid().ToString(),
            Timestamp: DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Type: ObservabilityEventType.Crash,
            AppVersion: context.AppVersion,
            BuildNumber: context.BuildNumber,
            Platform: context.Platform,
            OsVersion: context.OsVersion,
            DeviceModel: context.DeviceModel,
            Locale: context.Locale);

        // FullName can be null, so the short type name is the fallback. StackTrace stores
        // ToString, which includes the message, inner exceptions and trace. Only the current
        // managed thread id is recorded, and TakeLast caps breadcrumbs at the last 100 even if a
        // caller passes more.
        var payload = new CrashEvent(
            Source: source,
            ExceptionType: exception.GetType().FullName ?? exception.GetType().Name,
            ExceptionMessage: exception.Message,
            StackTrace: exception.ToString(),
            IsTerminating: isTerminating,
            Threads: new[] { $"ManagedThreadId={Environment.CurrentManagedThreadId}" },
            BinaryImages: Array.Empty<string>(),
            LastBreadcrumbs: breadcrumbs.TakeLast(100).ToArray());

        // Persistence failures only become warnings, so a failing store never throws out of an
        // exception handler.
        try
        {
            store.Insert(ObservabilityEventType.Crash, envelope, payload);
        }
        catch (Exception persistException)
        {
            logger.Warning(persistException, "Failed to persist structured crash event.");
        }
    }
}
