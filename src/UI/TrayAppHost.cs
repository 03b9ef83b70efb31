/*
 * Runs a tray-resident dictation app. It owns the tray icon and menu, the global hotkey, the JSON
 * settings stores and the capture, VAD and speech pipeline, and it connects the pipeline's
 * callbacks to the shared AppState, the frost overlay and text injection. A hotkey press, or the
 * tray Start item, is marshalled to the UI thread and starts the pipeline on a worker. A release,
 * or a second press in toggle mode, goes through TryStopRecording, which measures the capture on a
 * worker and applies the outcome on the UI thread. The final transcript is post-processed off the
 * UI thread and injected into the foreground app only if no newer recording has started since; it
 * may replace the previous burst's text instead of appending. Callers construct the host, call
 * Initialize once to build the pipeline and register the hotkey, and call Dispose, which first
 * stops any running recording.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IceWhisper.Core.Asr;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.History;
using IceWhisper.Core.Observability;
using IceWhisper.Core.Models;
using IceWhisper.Core.Pipeline;
using IceWhisper.Core.PostProcessing;
using IceWhisper.Core.Vad;
using IceWhisper.Platform;
using H.NotifyIcon;
using Serilog;

namespace IceWhisper.UI;

/// <summary>
/// Only _startInFlight and _stopInFlight are accessed through Interlocked or Volatile. The stop
/// timestamps and latency series are guarded by _stopTimingLock, the pending save source by
/// _settingsSaveLock, and every other field is a plain field.
/// </summary>
public sealed class TrayAppHost : IDisposable
{
    private readonly TaskbarIcon _trayIcon;
    private readonly HotkeyManager _hotkeyManager;
    private readonly IDictationContextReader _contextReader;
    private readonly CustomVocabularyStore _vocabularyStore;
    private readonly AppProfileManager _appProfileManager;
    private readonly PostProcessingSettingsStore _postProcessingSettingsStore;
    private readonly AppSettingsStore _appSettingsStore;
    private readonly TranscriptionHistoryStore _historyStore;
    private readonly TextPostProcessor _textPostProcessor;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional; every use of it in this class is null-conditional, so a host built without
    /// observability simply skips spans, breadcrumbs and error capture.
    /// </summary>
    private readonly IObservabilityService? _observability;
    /// <summary>
    /// Only handed on to the ControlPaneController; this class never reads it itself.
    /// </summary>
    private readonly ObservabilityStore? _observabilityStore;
    /// <summary>
    /// The same instance becomes the DataContext of the status window, so every state change made
    /// here shows in that window.
    /// </summary>
    private readonly AppState _state = new();
    private readonly StartupRegistrationService _startupRegistrationService = new();
    private readonly ForegroundAppDetector _foregroundAppDetector = new();
    private readonly ToneSoundPlayer _toneSoundPlayer = new();
    private readonly TextInjectionService _textInjectionService = new();
    private readonly CaretPositionService _caretPositionService = new();
    private readonly DictationSession _dictationSession = new();
    private readonly FormatterModelManager _formatterModelManager;
    /// <summary>
    /// Read once from the ICEWHISPER_DEVELOPER_UI environment variable; each settings change ORs it
    /// with DebugLoggingEnabled to decide whether the developer menu items show.
    /// </summary>
    private readonly bool _developerModeByEnv;

    private PostProcessingSettings _postProcessingSettings;
    private AppSettingsSnapshot _appSettings;
    /// <summary>
    /// Kept apart from the FallbackFormatterEngine that wraps it, so RebuildFormatterEngine and
    /// Dispose can release the ONNX engine directly; null when no formatter model is installed.
    /// </summary>
    private OnnxGenAiFormatterEngine? _onnxFormatterEngine;
    private MainWindow? _statusWindow;
    /// <summary>
    /// Created lazily by CreateFrostOverlay and dropped when the overlay position setting changes,
    /// so the next one is placed with the new position.
    /// </summary>
    private FrostOverlayWindow? _frostOverlay;
    /// <summary>
    /// Nullable only so Dispose can detach its SettingsChanged handler and drop it.
    /// </summary>
    private ControlPaneController? _controlPaneController;
    private MenuItem? _copyLastErrorItem;
    private MenuItem? _copyDiagnosticsItem;
    private MenuItem? _toggleRecordingItem;
    private MenuItem? _inputDeviceMenu;
    /// <summary>
    /// _capture, _vadScorer, _asrEngine, _activeEngine and _pipeline are built together by
    /// TryInitializePipeline and released together by DisposePipelineResources.
    /// </summary>
    private AudioCaptureService? _capture;
    private OnnxVadScorer? _vadScorer;
    private IAsrTranscriber? _asrEngine;
    /// <summary>
    /// The owning reference to the ASR engine; DisposePipelineResources disposes this one and only
    /// nulls _asrEngine.
    /// </summary>
    private IDisposable? _activeEngine;
    private DictationPipeline? _pipeline;
    /// <summary>
    /// Set to true on the UI thread before the pipeline has actually started and rewritten from
    /// pipeline state changes, so it can be true while the pipeline still reports Idle.
    /// </summary>
    private bool _isRecording;
    private string? _selectedInputDeviceId;
    /// <summary>
    /// Text, process name and UTC time of the last injection; ShouldSuppressDuplicateInjection
    /// compares a new injection against these.
    /// </summary>
    private string? _lastInjectedText;
    private string? _lastInjectedProcessName;
    private DateTime _lastInjectedAtUtc = DateTime.MinValue;
    /// <summary>
    /// The newest accepted partial's revision, text and time. A later final that is a shorter
    /// prefix of this text can be replaced by it.
    /// </summary>
    private int _lastPartialRevision;
    private DateTime _lastPartialAtUtc = DateTime.MinValue;
    private string? _lastPartialText;
    /// <summary>
    /// Guid.Empty until the first start; a new value is drawn per start and used to tie log lines
    /// and debug WAV names to one recording.
    /// </summary>
    private Guid _activeRunId = Guid.Empty;
    /// <summary>
    /// Both start as "n/a" and are overwritten by ApplyStopResult; Copy Diagnostics prints them.
    /// </summary>
    private string _lastStopSummary = "n/a";
    private string _lastCaptureDiagnostics = "n/a";
    private readonly object _stopTimingLock = new();
    /// <summary>
    /// Rolling windows of the last 64 samples, each reporting a p95, for the stop call on the
    /// calling thread, the stop-to-idle time and the hotkey-release-to-idle time.
    /// </summary>
    private readonly LatencySeries _stopCallMainThreadSeries = new(64);
    private readonly LatencySeries _stopToIdleSeries = new(64);
    private readonly LatencySeries _hotkeyReleaseToIdleSeries = new(64);
    private readonly object _settingsSaveLock = new();
    private CancellationTokenSource? _settingsSaveCts;
    /// <summary>
    /// Resolved once at construction; a stop call that takes longer on the calling thread logs a
    /// warning.
    /// </summary>
    private readonly double _stopStallWarnMs;
    /// <summary>
    /// Set when a stop is requested and consumed by RecordStopTransitionMetrics at the next Idle,
    /// so each stop is measured once.
    /// </summary>
    private DateTime? _pendingStopRequestedAtUtc;
    private DateTime? _pendingHotkeyReleasedAtUtc;
    /// <summary>
    /// 0 or 1; set by a compare-exchange in TryStopRecording and cleared in FinalizeStop's finally,
    /// so only one stop finalizes at a time.
    /// </summary>
    private int _stopInFlight;
    /// <summary>
    /// True when a press came while the pipeline was still finishing the previous run; the Idle
    /// state handler then starts the pipeline.
    /// </summary>
    private bool _pendingStartOnIdle;
    /// <summary>
    /// Injection held back while modifier keys are down. A delete count above zero marks it as a
    /// replacement of earlier text, not a plain insert.
    /// </summary>
    private string? _pendingInjectionText;
    private ForegroundAppInfo? _pendingInjectionApp;
    private int _pendingInjectionDeleteCount;
    /// <summary>
    /// True from a stop request until the final result or Idle; it decides whether Idle dismisses
    /// the processing overlay or only hides the streaming one.
    /// </summary>
    private bool _awaitingFinalResult;
    /// <summary>
    /// Incremented on each start; final results and the overlay timeout capture it and act only if
    /// it is unchanged.
    /// </summary>
    private ulong _finalResultGeneration;
    /// <summary>
    /// 1 from the UI thread's decision to start until the worker's pipeline.Start returns or
    /// throws.
    /// </summary>
    private int _startInFlight;
    /// <summary>
    /// Stopwatch timestamp taken by the Pressed handler before marshalling, used to log how long
    /// the dispatch to the UI thread took.
    /// </summary>
    private long _hotkeyPressedTicks;

    /// <summary>
    /// Loads all persisted settings, builds the text post-processor, the control pane and the tray
    /// icon, and subscribes to hotkey events. The pipeline is not built and no hotkey is registered
    /// until Initialize runs.
    /// </summary>
    public TrayAppHost(
        ILogger logger,
        IObservabilityService? observability = null,
        ObservabilityStore? observabilityStore = null)
    {
        _logger = logger;
        _observability = observability;
        _observabilityStore = observabilityStore;
        // Every JSON store below lives in the same per-user folder under LocalApplicationData.
        var settingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IceWhisper",
            "Settings");
        _vocabularyStore = new CustomVocabularyStore(Path.Combine(settingsDir, "custom-vocabulary.json"));
        _appProfileManager = new AppProfileManager(Path.Combine(settingsDir, "app-profiles.json"));
        _postProcessingSettingsStore = new PostProcessingSettingsStore(Path.Combine(settingsDir, "post-processing.json"));
        _appSettingsStore = new AppSettingsStore(Path.Combine(settingsDir, "app-settings.json"));
        _historyStore = new TranscriptionHistoryStore(Path.Combine(settingsDir, "transcription-history.json"));
        _postProcessingSettings = _postProcessingSettingsStore.Load();
        _appSettings = _appSettingsStore.Load();
        // May be null or name a device that is gone; RefreshInputDeviceMenu replaces such a value
        // with the first listed device.
        _selectedInputDeviceId = _appSettings.Advanced.DefaultInputDeviceId;
        var formatterModelsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IceWhisper", "Models");
        _formatterModelManager = new FormatterModelManager(formatterModelsDir);
        _contextReader = new DictationContextReader(_foregroundAppDetector);
        // Built before the TextPostProcessor because it goes into the AiFormatter given to that
        // constructor; it also sets _onnxFormatterEngine when an ONNX model is available.
        var formatterEngine = BuildFormatterEngine(_postProcessingSettings.SelectedFormatterModelId, _formatterModelManager);
        _textPostProcessor = new TextPostProcessor(
            new VoiceCommandProcessor(VoiceCommandStrictness.Auto, "command"),
            _vocabularyStore,
            _appProfileManager,
            new AiFormatter(formatterEngine),
            _postProcessingSettings.IsEnabled,
            _postProcessingSettings.AiFormattingEnabled,
            _postProcessingSettings.SelectedMode,
            _postProcessingSettings.VoiceCommandsEnabled);
        _developerModeByEnv = IsDeveloperModeEnabledByDefault();
        // Developer items show if either the environment flag or the persisted debug logging
        // setting is on.
        _state.ShowDeveloperUi = _developerModeByEnv || _appSettings.Advanced.DebugLoggingEnabled;
        _state.ActiveProfileName = "Default";
        _state.EffectiveFormattingMode = _postProcessingSettings.SelectedMode.ToString();
        _state.PostProcessingStatus = "Awaiting dictation.";
        _stopStallWarnMs = ResolveStopStallWarnMs();

        // The last two arguments are delegates, so the control pane can list devices and model
        // status on demand through this host's error handling.
        _controlPaneController = new ControlPaneController(
            _historyStore,
            _appSettingsStore,
            _postProcessingSettingsStore,
            _vocabularyStore,
            _appProfileManager,
            _formatterModelManager,
            _observability,
            _observabilityStore,
            TryListInputDevices,
            BuildModelStatusText);
        _controlPaneController.SettingsChanged += HandleControlPaneSettingsChanged;

        _hotkeyManager = new HotkeyManager();
        // The timestamp is taken here, before HandleHotkeyPressed marshals to the UI thread, so
        // the logged dispatch time includes that marshal delay.
        _hotkeyManager.Pressed += () =>
        {
            _hotkeyPressedTicks = Stopwatch.GetTimestamp();
            HandleHotkeyPressed();
        };
        _hotkeyManager.Released += () => HandleHotkeyReleased();

        // The menu is built inside this initializer, so BuildContextMenu runs before _trayIcon is
        // assigned and must not touch it.
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "IceWhisper",
            IconSource = TrayIconImageFactory.Create(PipelineState.Idle, isReady: true),
            ContextMenu = BuildContextMenu()
        };

        _trayIcon.TrayLeftMouseUp += HandleTrayLeftClick;
        // Efficiency mode would throttle the process that records and transcribes.
        _trayIcon.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>
    /// Must run once after construction. It builds the pipeline first, so a hotkey press can find
    /// one, then registers the hotkey.
    /// </summary>
    public void Initialize()
    {
        TryInitializePipeline();
        // The fallback is the loaded hotkey itself, so a failure tries the same gesture again (or
        // Shift+Caps if blank). showUiErrors false keeps a message box from popping up at startup.
        if (!TryApplyHotkeySettings(_appSettings.Hotkey, showUiErrors: false))
        {
            _state.IsReady = false;
            _state.StatusText = "Hotkey registration failed. Open Settings to choose a supported gesture.";
            UpdateTrayPresentation();
        }
    }

    public void Dispose()
    {
        // waitForCompletion makes FinalizeStop run inline here instead of on a worker, so the
        // capture is stopped before the resources below are released.
        if (_isRecording)
        {
            TryStopRecording(waitForCompletion: true);
        }

        // The formatter engine and the model manager are released before the UI objects; the
        // pipeline objects are released by DisposePipelineResources further down.
        _onnxFormatterEngine?.Dispose();
        _onnxFormatterEngine = null;
        _formatterModelManager.Dispose();
        _toneSoundPlayer.Dispose();
        _hotkeyManager.Dispose();
        _trayIcon.TrayLeftMouseUp -= HandleTrayLeftClick;
        _trayIcon.Dispose();
        // Cancels a pending debounced save, so settings changed in the last 250 ms before disposal
        // may not be written.
        _settingsSaveCts?.Cancel();
        _settingsSaveCts?.Dispose();
        _settingsSaveCts = null;
        DisposePipelineResources();
        if (_statusWindow is not null)
        {
            _statusWindow.Hide();
            _statusWindow = null;
        }

        if (_frostOverlay is not null)
        {
            _frostOverlay.HideOverlay();
            _frostOverlay = null;
        }

        if (_controlPaneController is not null)
        {
            _controlPaneController.SettingsChanged -= HandleControlPaneSettingsChanged;
            _controlPaneController = null;
        }
    }

    /// <summary>
    /// Besides building the menu items, it aligns OS launch-at-login registration with the
    /// persisted setting, since the two can differ when the registration was changed outside the
    /// app.
    /// </summary>
    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        try
        {
            // Any failure to read or set the registration is swallowed; the menu is built either
            // way.
            var enabled = _startupRegistrationService.IsEnabled();
            if (_appSettings.General.LaunchAtLogin != enabled)
            {
                _startupRegistrationService.SetEnabled(_appSettings.General.LaunchAtLogin);
            }
        }
        catch
        {
            // Best effort sync of persisted general setting with OS startup registration.
        }

        _toggleRecordingItem = new MenuItem { Header = "Start Recording" };
        // Mirrors the hotkey: it stops a running recording, otherwise it goes through
        // HandleHotkeyPressed, so a tray start gets the same readiness checks and session
        // handling.
        _toggleRecordingItem.Click += (_, _) =>
        {
            if (_isRecording)
            {
                TryStopRecording();
            }
            else
            {
                HandleHotkeyPressed();
            }
        };

        _inputDeviceMenu = new MenuItem { Header = "Input Device" };
        // Rebuilt each time the submenu opens, so devices plugged in or removed since the last
        // opening are listed correctly.
        _inputDeviceMenu.SubmenuOpened += (_, _) => RefreshInputDeviceMenu();

        // Filled once now as well; _inputDeviceMenu is already assigned, so the refresh does not
        // return early.
        RefreshInputDeviceMenu();

        var historyItem = new MenuItem { Header = "History" };
        historyItem.Click += (_, _) => _controlPaneController?.ShowHistory();

        var settingsItem = new MenuItem { Header = "Settings" };
        settingsItem.Click += (_, _) => _controlPaneController?.ShowSettings();

        _copyLastErrorItem = new MenuItem { Header = "Copy Last Error" };
        _copyLastErrorItem.Click += (_, _) =>
        {
            // Prefers the full error detail; if none was stored, the status line is copied
            // instead, and nothing is copied when both are blank.
            var textToCopy = string.IsNullOrWhiteSpace(_state.ErrorDetail) ? _state.StatusText : _state.ErrorDetail;
            if (!string.IsNullOrWhiteSpace(textToCopy))
            {
                Clipboard.SetText(textToCopy);
            }
        };

        _copyDiagnosticsItem = new MenuItem { Header = "Copy Diagnostics" };
        _copyDiagnosticsItem.Click += (_, _) =>
        {
            // Builds a key=value block, one pair per line, from the current state and the last
            // stop and capture summaries.
            var selectedInput = _selectedInputDeviceId ?? "(default)";
            var diagnostics =
                $"Status={_state.StatusText}{Environment.NewLine}" +
                $"PipelineState={_state.PipelineState}{Environment.NewLine}" +
                $"Ready={_state.IsReady}{Environment.NewLine}" +
                $"SelectedInputDevice={selectedInput}{Environment.NewLine}" +
                $"ActiveProfile={_state.ActiveProfileName}{Environment.NewLine}" +
                $"EffectiveFormattingMode={_state.EffectiveFormattingMode}{Environment.NewLine}" +
                $"PostProcessingStatus={_state.PostProcessingStatus}{Environment.NewLine}" +
                $"Diagnostic={_state.DiagnosticDetail}{Environment.NewLine}" +
                $"LastStop={_lastStopSummary}{Environment.NewLine}" +
                $"CaptureDiagnostics={_lastCaptureDiagnostics}{Environment.NewLine}" +
                $"ErrorDetail={_state.ErrorDetail}";
            Clipboard.SetText(diagnostics);
        };

        var aboutItem = new MenuItem { Header = "About" };
        aboutItem.Click += (_, _) => MessageBox.Show("IceWhisper Windows Desktop App", "About IceWhisper");

        var exitItem = new MenuItem { Header = "Quit" };
        // Shutting down the application is expected to lead to Dispose of this host through the
        // app's own shutdown path.
        exitItem.Click += (_, _) => Application.Current.Shutdown();

        menu.Items.Add(_toggleRecordingItem);
        menu.Items.Add(_inputDeviceMenu);
        menu.Items.Add(historyItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(_copyLastErrorItem);
        menu.Items.Add(_copyDiagnosticsItem);
        menu.Items.Add(aboutItem);
        menu.Items.Add(exitItem);

        // Hides Copy Last Error and Copy Diagnostics unless developer UI is on.
        UpdateDeveloperUiVisibility();
        return menu;
    }

    /// <summary>
    /// Applies a settings change from the control pane. It swaps in the new snapshots, schedules a
    /// save, pushes flags to the post-processor, and rebuilds the formatter, hotkey, overlay or
    /// pipeline only where the matching part changed. Any exception is logged and the rest of the
    /// method is skipped.
    /// </summary>
    private void HandleControlPaneSettingsChanged(SettingsChangedEventArgs args)
    {
        try
        {
            // The previous parts are captured before the fields are overwritten, since every
            // comparison below needs both old and new values.
            var previousAdvanced = _appSettings.Advanced;
            var previousHotkey = _appSettings.Hotkey;
            var previousGeneral = _appSettings.General;
            var previousModel = _appSettings.Model;
            var previousFormatterModelId = _postProcessingSettings.SelectedFormatterModelId;

            _postProcessingSettings = args.PostProcessingSettings;
            _appSettings = args.AppSettings;
            _selectedInputDeviceId = _appSettings.Advanced.DefaultInputDeviceId;
            _observability?.AddBreadcrumb(BreadcrumbCategory.Settings, BreadcrumbLevel.Info, "Settings updated", new Dictionary<string, string>
            {
                ["selectedInputDeviceId"] = _selectedInputDeviceId ?? "(default)",
                ["voiceCommandsEnabled"] = _postProcessingSettings.VoiceCommandsEnabled.ToString()
            });

            // Saved through the debounce, so a burst of changes from the settings window writes
            // the files once.
            ScheduleDebouncedSettingsSave(_postProcessingSettings, _appSettings);

            // Vocabulary and profiles are replaced wholesale with the snapshots carried by the
            // event.
            _vocabularyStore.SetSnapshot(args.VocabularySnapshot);
            _appProfileManager.ReplaceProfiles(args.Profiles);

            _textPostProcessor.SetEnabled(_postProcessingSettings.IsEnabled);
            _textPostProcessor.SetAiFormattingEnabled(_postProcessingSettings.AiFormattingEnabled);
            _textPostProcessor.SetSelectedMode(_postProcessingSettings.SelectedMode);
            _textPostProcessor.SetVoiceCommandsEnabled(_postProcessingSettings.VoiceCommandsEnabled);
            _state.EffectiveFormattingMode = _postProcessingSettings.SelectedMode.ToString();
            _state.ActiveProfileName = "Default";
            _state.PostProcessingStatus = "Settings updated.";
            // Only a change of model id rebuilds the formatter; changing flags such as
            // AiFormattingEnabled reuses the existing engine.
            if (!string.Equals(previousFormatterModelId, _postProcessingSettings.SelectedFormatterModelId, StringComparison.Ordinal))
            {
                RebuildFormatterEngine(_postProcessingSettings.SelectedFormatterModelId);
            }

            try
            {
                // Applied on every change, not only when LaunchAtLogin changed; a failure is only
                // logged.
                _startupRegistrationService.SetEnabled(_appSettings.General.LaunchAtLogin);
            }
            catch (Exception startupEx)
            {
                _logger.Warning(startupEx, "Unable to apply launch-at-login setting.");
            }

            _state.ShowDeveloperUi = _developerModeByEnv || _appSettings.Advanced.DebugLoggingEnabled;
            UpdateDeveloperUiVisibility();

            // The new gesture is tried first. The previous settings are passed as the fallback, so
            // a failed registration restores a working hotkey. One that registers also ends the
            // not-ready state a failed registration at startup left, which no pipeline rebuild
            // clears when only the hotkey changed.
            if (previousHotkey != _appSettings.Hotkey &&
                TryApplyHotkeySettings(previousHotkey, showUiErrors: true) &&
                _pipeline is not null)
            {
                _state.IsReady = true;
            }

            // Dropping the overlay is enough because CreateFrostOverlay reads the position
            // whenever a new overlay is needed.
            if (!string.Equals(previousGeneral.OverlayPosition, _appSettings.General.OverlayPosition, StringComparison.OrdinalIgnoreCase))
            {
                _frostOverlay?.HideOverlay();
                _frostOverlay = null;
            }

            // With no pipeline (a model that was missing has since been downloaded, say) it is
            // built again even though the settings are unchanged.
            var needsPipelineRebuild = _pipeline is null || previousAdvanced != _appSettings.Advanced || previousModel != _appSettings.Model;
            // The device menu is refreshed even when no rebuild follows, since
            // DefaultInputDeviceId may have changed.
            RefreshInputDeviceMenu();
            // A rebuild is skipped while recording so the running pipeline is not disposed; the
            // next settings change with the same differences will rebuild it.
            if (needsPipelineRebuild && !_isRecording)
            {
                TryInitializePipeline();
            }

            _state.DiagnosticDetail = $"Settings updated @ {DateTime.Now:HH:mm:ss.fff}";
            // The ready message is restored only when idle and ready, so an error status from a
            // failed rebuild stays visible.
            if (!_isRecording && _state.IsReady)
            {
                _state.StatusText = "Ready. Hold Shift+Caps to dictate, or use tray menu Start Recording.";
            }
            UpdateTrayPresentation();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to apply settings from ControlPane.");
        }
    }

    /// <summary>
    /// Debounces settings writes: each call cancels the previous pending save and starts a new one
    /// after 250 ms. Example: changes at t=0 and t=100 ms cancel the first task and write once at
    /// about t=350 ms, with the second call's snapshots. The snapshots passed in are written, not
    /// whatever the fields hold when the delay ends.
    /// </summary>
    private void ScheduleDebouncedSettingsSave(PostProcessingSettings postProcessingSettings, AppSettingsSnapshot appSettings)
    {
        CancellationTokenSource nextCts;
        CancellationTokenSource? previousCts = null;
        // The lock only swaps the current source, so two concurrent callers each cancel exactly
        // the source the other left behind.
        lock (_settingsSaveLock)
        {
            previousCts = _settingsSaveCts;
            nextCts = new CancellationTokenSource();
            _settingsSaveCts = nextCts;
        }

        // The old source is cancelled outside the lock to keep the lock short. A source is
        // disposed only here or in Dispose, never by its own task, as cancelling a disposed
        // source throws.
        previousCts?.Cancel();
        previousCts?.Dispose();

        var token = nextCts.Token;
        // The token is also passed to Task.Run, so a source cancelled before the task is scheduled
        // keeps it from running at all.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, token);
                // Covers a cancellation that lands just as the delay completes, before the writes
                // begin.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                _postProcessingSettingsStore.Save(postProcessingSettings);
                _appSettingsStore.Save(appSettings);
            }
            catch (OperationCanceledException)
            {
                // Expected when another change arrives quickly.
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the in-memory settings stay applied.
                _logger.Warning(ex, "Unable to persist debounced settings update.");
            }
        }, token);
    }

    /// <summary>
    /// Toggles the status window. It is created on first use with AppState as its DataContext, and
    /// closing it drops the reference so the next click creates a new one.
    /// </summary>
    private void HandleTrayLeftClick(object sender, RoutedEventArgs e)
    {
        if (_statusWindow == null)
        {
            _statusWindow = new MainWindow
            {
                DataContext = _state
            };

            _statusWindow.Closed += (_, _) => _statusWindow = null;
        }

        if (_statusWindow.IsVisible)
        {
            _statusWindow.Hide();
            return;
        }

        _statusWindow.Show();
        _statusWindow.Activate();
    }

    /// <summary>
    /// Builds, or rebuilds, the capture, VAD, ASR engine and DictationPipeline from the current
    /// settings and hooks every pipeline callback. On any exception the error is shown and
    /// _pipeline stays null, because the old pipeline was already disposed at the start; SetError
    /// then marks the app not ready.
    /// </summary>
    private void TryInitializePipeline()
    {
        try
        {
            // The old pipeline objects are released first, so a rebuild never leaves two captures
            // or engines alive.
            DisposePipelineResources();
            _capture = new AudioCaptureService();
            // May rewrite and save _appSettings.Model if the stored model id cannot be resolved.
            var selectedModel = ResolveSelectedModel();

            // VAD always uses Parakeet's VAD model (shared across all ASR engines)
            var parakeetPaths = ModelPathResolver.ResolveParakeet();
            _vadScorer = new OnnxVadScorer(parakeetPaths.VadModelPath);
            // Sensitivity is clamped to 0.1–0.95 before use; for example, a stored 0.05 becomes
            // 0.1 and 1.2 becomes 0.95.
            var vadProcessor = new VadProcessor(
                _vadScorer,
                threshold: (float)Math.Clamp(_appSettings.Advanced.VadSensitivity, 0.1, 0.95),
                silenceWindowMs: 800,
                sessionHoldoverChunks: 32);
            // Segmentation is fixed at 250 ms of end-of-utterance silence and does not follow any
            // setting.
            var segmenter = new SpeechSegmenter(utteranceEndSilenceMs: 250);
            IStreamingProvider? streamingProvider = null;

            // Only the Whisper path gets a dedicated streaming provider; for Parakeet,
            // streamingProvider stays null and DictationPipeline receives null.
            if (selectedModel.EngineType == AsrEngineType.WhisperNet)
            {
                // A Whisper model that is not installed throws here, and the outer catch turns it
                // into a visible error with no pipeline.
                var whisperPaths = ModelPathResolver.ResolveWhisper(selectedModel.Id)
                    ?? throw new FileNotFoundException($"Selected Whisper model is not installed: {selectedModel.Id}");
                var whisperLanguage = ResolveLanguageCode(_appSettings.Model.Language);
                var whisperEngine = new WhisperNetEngine(whisperPaths.ModelFilePath, whisperLanguage);
                _asrEngine = whisperEngine;
                _activeEngine = whisperEngine;
                streamingProvider = new WhisperNetStreamingProvider(
                    whisperEngine,
                    WhisperTuning.ClampUpdateIntervalMs(_appSettings.Model.WhisperUpdateIntervalMs));
                // Sets the post-processor's SourceHasPunctuation flag to true for this engine.
                _textPostProcessor.SetSourceHasPunctuation(true);
            }
            else
            {
                var parakeetEngine = new ParakeetEngine(
                    parakeetPaths.EncoderPath,
                    parakeetPaths.DecoderPath,
                    parakeetPaths.VocabularyPath);
                _asrEngine = parakeetEngine;
                _activeEngine = parakeetEngine;
                _textPostProcessor.SetSourceHasPunctuation(true);
            }

            // The three context sizes are clamped by StreamingTuning before conversion to samples.
            var chunkMs = StreamingTuning.ClampChunkMs(_appSettings.Advanced.StreamingChunkMs);
            var leftMs = StreamingTuning.ClampLeftContextMs(_appSettings.Advanced.StreamingLeftContextMs);
            var rightMs = StreamingTuning.ClampRightContextMs(_appSettings.Advanced.StreamingRightContextMs);
            // Converts milliseconds to samples at 16 kHz. For example, a clamped 160 ms chunk
            // gives 2560 samples and 320 ms of left context gives 5120; a zero context stays 0,
            // while the chunk is at least 1 sample.
            var chunkSamples = Math.Max(1, (int)Math.Round(16000.0 * (chunkMs / 1000.0)));
            var leftSamples = Math.Max(0, (int)Math.Round(16000.0 * (leftMs / 1000.0)));
            var rightSamples = Math.Max(0, (int)Math.Round(16000.0 * (rightMs / 1000.0)));
            // The context window covers chunk plus both contexts but never falls below 2048
            // samples; with 2560 + 5120 + 0 it is 7680.
            var windowSamples = Math.Max(chunkSamples + leftSamples + rightSamples, 2048);

            // Partials need at least half a chunk of audio, floored at 512 samples; with a
            // 2560-sample chunk that is 1280.
            var streamingOptions = new StreamingOptions(
                enabled: true,
                chunkSamples: chunkSamples,
                minSamplesForPartial: Math.Max(512, chunkSamples / 2),
                leftContextSamples: leftSamples,
                rightContextSamples: rightSamples,
                maxContextSamples: windowSamples,
                maxConsecutiveFailures: 3);

            _pipeline = new DictationPipeline(
                _capture,
                vadProcessor,
                segmenter,
                _asrEngine,
                streamingOptions: streamingOptions,
                streamingProvider: streamingProvider);

            // Pipeline spans are forwarded to observability, always marked Ok.
            _pipeline.OnSpanComplete = (operationName, durationMs, tags) =>
            {
                _observability?.CaptureSpan(operationName, durationMs, tags, SpanStatus.Ok);
            };

            // Capture errors arrive on capture threads and are marshalled to the UI thread before
            // touching AppState.
            _capture.OnError = ex =>
            {
                RunOnUiThread(() =>
                {
                    _logger.Error(ex, "Audio capture error.");
                    SetError(ex.Message, ex.ToString());
                });
            };

            // Each level update is marshalled synchronously to the UI thread, feeding both the
            // status window and the overlay meter.
            _capture.OnAudioLevel = level =>
            {
                RunOnUiThread(() => { _state.AudioLevel = level; _frostOverlay?.UpdateAudioLevel(level); });
            };

            // Keeps AppState, _isRecording, the overlay and the tray in step with the pipeline.
            // Idle also launches a deferred start, records stop timings and clears streaming
            // state.
            _pipeline.OnStateChange = state =>
            {
                RunOnUiThread(() =>
                {
                    _observability?.AddBreadcrumb(BreadcrumbCategory.Pipeline, BreadcrumbLevel.Info, "Pipeline state changed", new Dictionary<string, string>
                    {
                        ["state"] = state.ToString()
                    });

                    _state.PipelineState = state;
                    // A non-idle state always overwrites the status with its generic text.
                    if (state != PipelineState.Idle)
                    {
                        _state.StatusText = StatusFor(state);
                        _state.DiagnosticDetail = $"State transition: {state} @ {DateTime.Now:HH:mm:ss.fff}";
                    }
                    else
                    {
                        // On Idle, status messages written by a stop or final result (capture
                        // counts, short-capture and no-speech notices, latency, errors) are kept
                        // instead of being replaced by "Idle".
                        var status = _state.StatusText ?? string.Empty;
                        var keepSpecificStatus = status.StartsWith("Captured ", StringComparison.OrdinalIgnoreCase)
                            || status.StartsWith("No audio captured", StringComparison.OrdinalIgnoreCase)
                            || status.StartsWith("Very short capture", StringComparison.OrdinalIgnoreCase)
                            || status.StartsWith("No speech recognized", StringComparison.OrdinalIgnoreCase)
                            || status.StartsWith("Last latency:", StringComparison.OrdinalIgnoreCase)
                            || status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase);

                        if (!keepSpecificStatus)
                        {
                            _state.StatusText = StatusFor(state);
                        }

                        // A stop summary in the diagnostic line is kept for the same reason.
                        if (!_state.DiagnosticDetail.StartsWith("Stop summary:", StringComparison.OrdinalIgnoreCase))
                        {
                            _state.DiagnosticDetail = $"State transition: {state} @ {DateTime.Now:HH:mm:ss.fff}";
                        }
                    }
                    // Derived from the pipeline state here, which overrides the value set before
                    // the start.
                    _isRecording = state != PipelineState.Idle;

                    if (state == PipelineState.Idle)
                    {
                        // A press that came while the pipeline was finishing starts it now, as
                        // soon as it reaches Idle.
                        if (_pendingStartOnIdle)
                        {
                            _pendingStartOnIdle = false;
                            try
                            {
                                _pipeline!.AllowSegmentFinals = ShouldAllowSegmentFinals();
                                _pipeline.Start(_selectedInputDeviceId);
                                _isRecording = true;
                                _logger.Information("Deferred pipeline start succeeded. RunId={RunId}", _activeRunId);
                                _state.StatusText = "Recording...";
                                PlaySoundCue(isStart: true);
                                UpdateTrayPresentation();
                                // Returning skips the Idle cleanup below, so stop metrics, overlay
                                // dismissal and partial reset are not done for this transition and
                                // the overlay stays up for the new recording.
                                return;
                            }
                            catch (Exception dex)
                            {
                                _logger.Error(dex, "Deferred pipeline start failed.");
                                SetError(dex.Message, dex.ToString());
                            }
                        }

                        // Consumes the pending stop and release timestamps so the time until Idle
                        // is logged once per stop.
                        RecordStopTransitionMetrics();
                        _state.AudioLevel = 0;
                        _state.IsStreamingActive = false;
                        _state.PartialTranscription = "";
                        _lastPartialRevision = 0;
                        // After a stop, Idle dismisses the processing overlay; an Idle that came
                        // without a stop only hides the streaming overlay.
                        if (_awaitingFinalResult)
                        {
                            _awaitingFinalResult = false;
                            DismissOverlay();
                        }
                        else
                        {
                            HideStreamingOverlay();
                        }
                    }

                    // Leaving Idle clears the previous error detail, so Copy Last Error then falls
                    // back to the status line.
                    if (state != PipelineState.Idle)
                    {
                        _state.ErrorDetail = "";
                    }

                    UpdateTrayPresentation();
                });
            };

            // Shows streaming partials. Blank text and any revision not newer than the last
            // accepted one are dropped, so an update that arrives late cannot overwrite a newer
            // partial.
            _pipeline.OnPartialResult = update =>
            {
                RunOnUiThread(() =>
                {
                    if (string.IsNullOrWhiteSpace(update.Text))
                    {
                        return;
                    }

                    // Out-of-order revision protection: ignore stale updates.
                    if (update.Revision <= _lastPartialRevision)
                    {
                        return;
                    }

                    _lastPartialRevision = update.Revision;
                    _state.IsStreamingActive = true;
                    _state.PartialTranscription = update.Text;
                    _lastPartialText = update.Text;
                    _lastPartialAtUtc = DateTime.UtcNow;
                    _state.DiagnosticDetail = $"Partial r{update.Revision}: {update.AudioSamples} samples @ {DateTime.Now:HH:mm:ss.fff}";
                    _state.StatusText = $"Streaming... ({update.LatencyMs:F0} ms)";
                    _logger.Debug("[Streaming] partial revision={Revision} chars={Chars} latencyMs={LatencyMs:F1}",
                        update.Revision,
                        update.Text.Length,
                        update.LatencyMs);
                    ShowStreamingOverlay(update.Text);
                    UpdateTrayPresentation();
                });
            };

            // After a fallback, streaming is turned off in the UI and the overlay is hidden;
            // transcription continues with the final result only.
            _pipeline.OnStreamingFallback = reason =>
            {
                RunOnUiThread(() =>
                {
                    _observability?.AddBreadcrumb(BreadcrumbCategory.Pipeline, BreadcrumbLevel.Warning, "Streaming fallback triggered", new Dictionary<string, string>
                    {
                        ["reason"] = reason
                    });
                    _state.IsStreamingActive = false;
                    _state.PartialTranscription = "";
                    _state.StatusText = "Streaming paused. Continuing with final transcription mode.";
                    _state.DiagnosticDetail = $"Streaming fallback: {reason} @ {DateTime.Now:HH:mm:ss.fff}";
                    _logger.Warning("[Streaming] fallback activated: {Reason}", reason);
                    HideStreamingOverlay();
                    UpdateTrayPresentation();
                });
            };

            // Handles the final transcript. Values shared with the UI thread are copied on the
            // calling thread, post-processing runs on a worker, and AppState, history and
            // injection are updated back on the UI thread.
            _pipeline.OnFinalResult = result =>
            {
                _observability?.CaptureSpan("pipeline.totalTranscription", Math.Max(0, result.LatencyMs), new Dictionary<string, string>
                {
                    ["textLength"] = (result.Text?.Length ?? 0).ToString()
                });
                _observability?.AddBreadcrumb(BreadcrumbCategory.Pipeline, BreadcrumbLevel.Info, "Final transcription produced", new Dictionary<string, string>
                {
                    ["textLength"] = (result.Text?.Length ?? 0).ToString(),
                    ["latencyMs"] = result.LatencyMs.ToString("F1", CultureInfo.InvariantCulture)
                });
                // These copies are taken before Task.Run, so the worker sees the values as they
                // were when the result arrived.
                var rawText = result.Text ?? string.Empty;
                var lastPartialText = _lastPartialText;
                var lastPartialAtUtc = _lastPartialAtUtc;
                var activeRunId = _activeRunId;
                // The foreground app and the text context are read now, at result time, and are
                // both used for post-processing and for choosing where to inject.
                var foregroundApp = _foregroundAppDetector.DetectForegroundApp();
                var context = _contextReader.ReadContext();
                _dictationSession.Context = context;
                var contextSnippet = context?.FormatterContextSnippet;
                var previousInjection = _dictationSession.HasInjectedText ? _dictationSession.InjectedText : null;
                // Captured so that a final result arriving after a new recording has started can
                // be recognised and discarded.
                var resultGeneration = _finalResultGeneration;

                _ = Task.Run(async () =>
                {
                    var usedPartialFallback = false;
                    // A recent partial that extends the final is preferred. Example: final
                    // "hello", partial "hello world" received 1.2 s ago, so "hello world" is used;
                    // a partial older than 2 s, or one that does not start with the final, is
                    // ignored.
                    if (!string.IsNullOrWhiteSpace(lastPartialText) &&
                        lastPartialText.Length > rawText.Length &&
                        lastPartialText.StartsWith(rawText, StringComparison.Ordinal) &&
                        (DateTime.UtcNow - lastPartialAtUtc) <= TimeSpan.FromSeconds(2))
                    {
                        rawText = lastPartialText;
                        usedPartialFallback = true;
                    }

                    // Defaults used unless post-processing succeeds.
                    var finalText = rawText;
                    var shouldInject = true;
                    string? postProcessFallbackReason = null;
                    var activeProfileName = "Default";
                    var effectiveMode = _postProcessingSettings.SelectedMode;
                    var postProcessingStatus = "No transforms applied.";

                    _logger.Information(
                        "Final raw result received. RunId={RunId} TextLength={TextLength} UsedPartialFallback={UsedPartialFallback}",
                        activeRunId,
                        rawText.Length,
                        usedPartialFallback);

                    var postProcessStopwatch = Stopwatch.StartNew();
                    try
                    {
                        // ConfigureAwait(false) leaves the rest of this worker on the thread pool;
                        // UI changes wait for the RunOnUiThread below.
                        var postProcessed = await _textPostProcessor.ProcessAsync(
                            rawText,
                            foregroundApp is null
                                ? null
                                : new PostProcessingAppInfo(foregroundApp.ProcessName, foregroundApp.ProcessName, foregroundApp.IsTerminal),
                            context: contextSnippet,
                            previousInjection: previousInjection).ConfigureAwait(false);
                        postProcessStopwatch.Stop();
                        _observability?.CaptureSpan("postProcessing", postProcessStopwatch.Elapsed.TotalMilliseconds, new Dictionary<string, string>
                        {
                            ["textLength"] = postProcessed.Text.Length.ToString(),
                            ["usedFallback"] = "False"
                        });

                        finalText = postProcessed.Text;
                        shouldInject = postProcessed.ShouldInject;
                        postProcessFallbackReason = postProcessed.FallbackReason;
                        // The profile name shown comes from the profile the post-processor
                        // matched, falling back to "Default" when none did.
                        activeProfileName = ResolveProfileDisplayName(postProcessed.Context.Profile);
                        effectiveMode = postProcessed.Mode;
                        postProcessingStatus = BuildPostProcessingStatus(postProcessed);
                    }
                    catch (Exception ex)
                    {
                        // On any post-processing exception the raw text is injected, and the error
                        // message becomes the fallback reason used by the replace decision below.
                        postProcessStopwatch.Stop();
                        _observability?.CaptureSpan("postProcessing", postProcessStopwatch.Elapsed.TotalMilliseconds, new Dictionary<string, string>
                        {
                            ["textLength"] = rawText.Length.ToString(),
                            ["usedFallback"] = "True"
                        }, SpanStatus.Error);
                        _logger.Warning(ex, "Post-processing failed; using raw transcription.");
                        postProcessFallbackReason = ex.Message;
                        finalText = rawText;
                        shouldInject = true;
                        activeProfileName = "Default";
                        effectiveMode = _postProcessingSettings.SelectedMode;
                        postProcessingStatus = "Fallback to raw text (post-processing error).";
                    }

                    _logger.Information(
                        "Final post-processed result. RunId={RunId} TextLength={TextLength} LatencyMs={LatencyMs:F1} ShouldInject={ShouldInject}",
                        activeRunId,
                        finalText.Length,
                        result.LatencyMs,
                        shouldInject);

                    RunOnUiThread(() =>
                    {
                        // A new start incremented the generation after this result was captured,
                        // so this result belongs to an earlier recording and is dropped without
                        // touching the UI or injecting.
                        if (_finalResultGeneration != resultGeneration)
                        {
                            _logger.Information("Discarding stale final result. RunId={RunId} gen={Gen} currentGen={CurrentGen}",
                                activeRunId, resultGeneration, _finalResultGeneration);
                            return;
                        }

                        // Blank final text still updates state and history logic below, but the
                        // status says no speech was recognized.
                        if (string.IsNullOrWhiteSpace(finalText))
                        {
                            _state.StatusText = $"No speech recognized (latency {result.LatencyMs:F0} ms).";
                        }
                        else
                        {
                            _state.StatusText = $"Last latency: {result.LatencyMs:F0} ms";
                        }

                        _state.ActiveProfileName = activeProfileName;
                        _state.EffectiveFormattingMode = effectiveMode.ToString();
                        _state.PostProcessingStatus = postProcessingStatus;
                        // Starts as this burst's text; an appended burst changes it to the
                        // combined session text for the session record and LastTranscription.
                        var sessionText = finalText;
                        SaveHistoryEntry(finalText, foregroundApp?.ProcessName, result.LatencyMs);
                        _state.PartialTranscription = "";
                        _state.IsStreamingActive = false;
                        _lastPartialRevision = 0;
                        // The state is forced to Idle here as well, independently of the
                        // pipeline's own Idle notification.
                        _state.PipelineState = PipelineState.Idle;
                        _state.AudioLevel = 0;
                        _isRecording = false;
                        _state.ErrorDetail = "";
                        _state.DiagnosticDetail = $"Final result: {finalText.Length} chars @ {DateTime.Now:HH:mm:ss.fff}";
                        // Nothing is injected when the post-processor asks for manual review or
                        // the text is blank; the overlay is still dismissed below.
                        if (shouldInject && !string.IsNullOrWhiteSpace(finalText))
                        {
                            // A previous injection into the same app within 30 s continues the
                            // session, so this burst either revises the earlier text or is
                            // appended to it.
                            if (_dictationSession.HasInjectedText &&
                                _dictationSession.ShouldContinue(foregroundApp, TimeSpan.FromSeconds(30)))
                            {
                                // When the new text counts as a revision of the previous
                                // injection, that text is deleted and the new version typed over
                                // it; otherwise the new text is appended.
                                if (DictationSession.ShouldReplacePriorInjection(
                                        _dictationSession.InjectedText, finalText, postProcessFallbackReason is not null))
                                {
                                    // Same sentence revised — delete old text, type new version.
                                    var method = foregroundApp?.IsTerminal == true
                                        ? TextInjectionMethod.TerminalTyping
                                        : TextInjectionMethod.UnicodeSendInput;
                                    try
                                    {
                                        _logger.Information("Cross-burst revision: replacing {OldLength} chars. RunId={RunId}",
                                            _dictationSession.InjectedLength, activeRunId);
                                        // A false return means modifier keys are still down; the
                                        // replacement, including the number of characters to
                                        // delete, is kept for TryFlushPendingInjection on hotkey
                                        // release.
                                        if (_textInjectionService.ReplaceLastInjection(_dictationSession.InjectedLength, finalText, method))
                                        {
                                            RememberInjectedText(finalText, foregroundApp);
                                        }
                                        else
                                        {
                                            // Modifiers held — defer backspaces until release.
                                            _pendingInjectionText = finalText;
                                            _pendingInjectionApp = foregroundApp;
                                            _pendingInjectionDeleteCount = _dictationSession.InjectedLength;
                                            _logger.Information("Deferring revision until modifiers released. RunId={RunId}", activeRunId);
                                        }
                                    }
                                    catch (Exception revEx)
                                    {
                                        _logger.Warning(revEx, "ReplaceLastInjection failed; appending raw segment.");
                                        // If replacing throws, the raw text of this burst is
                                        // appended instead and the session text extended with it.
                                        TryInjectTranscription(rawText, foregroundApp);
                                        sessionText = DictationSession.AppendSessionText(_dictationSession.InjectedText, rawText);
                                    }
                                }
                                else
                                {
                                    // Genuinely new thought after a pause — append normally.
                                    _logger.Information("Cross-burst continuation: appending fragment. RunId={RunId}", activeRunId);
                                    TryInjectTranscription(finalText, foregroundApp);
                                    sessionText = DictationSession.AppendSessionText(_dictationSession.InjectedText, finalText);
                                }
                            }
                            else
                            {
                                TryInjectTranscription(finalText, foregroundApp);
                            }

                            // The session records the text even when injection was deferred, so
                            // the next burst compares against what will have been typed.
                            _dictationSession.RecordInjection(sessionText);
                            _dictationSession.AddRawSegment(rawText);
                        }

                        // Shows the combined session text when appended, not just the last burst.
                        _state.LastTranscription = sessionText;
                        _awaitingFinalResult = false;
                        DismissOverlay();
                        UpdateTrayPresentation();
                    });
                });
            };

            // Transcription errors are logged, sent to observability with the current state, and
            // shown; the pipeline object is kept, so the next start reuses it.
            _pipeline.OnError = ex =>
            {
                RunOnUiThread(() =>
                {
                    _logger.Error(ex, "Pipeline transcription error.");
                    _observability?.CaptureError(ex, new Dictionary<string, string>
                    {
                        ["pipelineState"] = _state.PipelineState.ToString(),
                        ["isRecording"] = _isRecording.ToString()
                    });
                    SetError(ex.Message, ex.ToString());
                });
            };

            // Reached only when every step above succeeded; the app becomes ready and the tray
            // shows Idle.
            _state.IsReady = true;
            _state.StatusText = "Ready. Hold Shift+Caps to dictate, or use tray menu Start Recording.";
            _state.PipelineState = PipelineState.Idle;
            _state.DiagnosticDetail =
                $"Initialized (vad={_appSettings.Advanced.VadSensitivity:0.00}, chunkMs={chunkMs}, leftMs={leftMs}, rightMs={rightMs}, debug={_appSettings.Advanced.DebugLoggingEnabled})";
            RefreshInputDeviceMenu();
            UpdateTrayPresentation();

            try
            {
                // Opens the selected device ahead of the first press; a failure only logs, and the
                // device is opened at capture time instead.
                _capture!.WarmDevice(_selectedInputDeviceId);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Device pre-warm failed; will warm on first capture.");
            }
        }
        catch (Exception ex)
        {
            // Any failure above leaves _pipeline null, since DisposePipelineResources ran first.
            _logger.Error(ex, "Failed to initialize dictation pipeline.");
            SetError(ex.Message, ex.ToString());
        }
    }

    /// <summary>
    /// Start path for the hotkey and the tray item. On the UI thread it checks readiness and mode,
    /// resets per-run state, then starts the pipeline on a worker; if the pipeline is still busy,
    /// it defers the start until Idle.
    /// </summary>
    private void HandleHotkeyPressed()
    {
        RunOnUiThread(() =>
        {
            // Elapsed time since the Pressed handler recorded its timestamp, measuring how long
            // the marshal to the UI thread took.
            var dispatchMs = Stopwatch.GetElapsedTime(_hotkeyPressedTicks).TotalMilliseconds;
            // Presses are ignored without a pipeline or while not ready, for example after a
            // failed build or a failed hotkey registration at startup.
            if (_pipeline is null || !_state.IsReady)
            {
                return;
            }

            // In toggle mode a press while recording, or while the pipeline is still busy, means
            // stop.
            if (IsToggleDictationModeEnabled())
            {
                if (_isRecording || _pipeline.State != PipelineState.Idle)
                {
                    TryStopRecording();
                    return;
                }
            }
            else if (_isRecording)
            {
                // In hold mode a repeated press during recording, such as key auto-repeat, is
                // ignored.
                return;
            }

            try
            {
                // Clears timing left over from an earlier stop, so the next Idle only measures a
                // stop requested for this run.
                lock (_stopTimingLock)
                {
                    _pendingStopRequestedAtUtc = null;
                    _pendingHotkeyReleasedAtUtc = null;
                }

                _activeRunId = Guid.NewGuid();
                // Bumping the generation makes any final result still being processed from an
                // earlier run get discarded.
                _finalResultGeneration++;
                _awaitingFinalResult = false;

                // Session continuity: reset if different app, or timed out (>30s).
                var app = _foregroundAppDetector.DetectForegroundApp();
                if (!_dictationSession.ShouldContinue(app, TimeSpan.FromSeconds(30)))
                {
                    _dictationSession.Reset();
                }
                _dictationSession.SetTargetForegroundApp(app);
                // Resets the injection service's per-session state at each start.
                _textInjectionService.ResetSession();

                // Engine still finalizing? Defer the pipeline start but show the overlay now.
                if (_pipeline.State != PipelineState.Idle)
                {
                    // The Idle branch of the state handler performs the start; TryStopRecording
                    // can still cancel it before then.
                    _pendingStartOnIdle = true;
                    _logger.Information("Pipeline not idle, deferring start. RunId={RunId}", _activeRunId);
                    _state.StatusText = "Starting...";
                    ShowStreamingOverlay("Starting...");
                    UpdateTrayPresentation();
                    return;
                }

                // Set before the worker starts, so a quick release sees a recording to stop.
                _isRecording = true;
                // Tells TryStopRecording to wait, up to 2 s, for pipeline.Start to return before
                // it stops the pipeline.
                Interlocked.Exchange(ref _startInFlight, 1);

                // Snapshot state for the background task before UI state changes.
                var pipeline = _pipeline;
                var deviceId = _selectedInputDeviceId;
                // Set on the UI thread before Start, so the setting is in place for the whole run.
                pipeline.AllowSegmentFinals = ShouldAllowSegmentFinals();

                // pipeline.Start runs off the UI thread so the hotkey handler returns without
                // waiting for the device to open.
                _ = Task.Run(() =>
                {
                    var startSw = Stopwatch.StartNew();
                    try
                    {
                        pipeline.Start(deviceId);
                        startSw.Stop();
                        // Cleared before the synchronous UI marshal below, because a stop waiting
                        // on the UI thread for this flag would otherwise block that marshal.
                        Interlocked.Exchange(ref _startInFlight, 0);
                        _logger.Information(
                            "[UX] hotkey_press_dispatch_ms={DispatchMs:0.00} pipeline_start_ms={PipelineStartMs:0.00}",
                            dispatchMs,
                            startSw.Elapsed.TotalMilliseconds);

                        RunOnUiThread(() =>
                        {
                            _state.IsStreamingActive = false;
                            _state.PartialTranscription = "";
                            _lastPartialRevision = 0;
                            _state.StatusText = "Recording... release Shift+Caps to transcribe.";
                            PlaySoundCue(isStart: true);
                            ShowStreamingOverlay("Listening...");
                            UpdateTrayPresentation();
                        });

                        _observability?.AddBreadcrumb(BreadcrumbCategory.Audio, BreadcrumbLevel.Info, "Recording started", new Dictionary<string, string>
                        {
                            ["inputDeviceId"] = deviceId ?? "(default)"
                        });
                    }
                    catch (Exception ex)
                    {
                        startSw.Stop();
                        _logger.Error(ex, "Pipeline start failed (background). Took {PipelineStartMs:0.00} ms.",
                            startSw.Elapsed.TotalMilliseconds);

                        // A failed start clears the recording flag and shows the error; _pipeline
                        // is kept, so the next press tries again.
                        RunOnUiThread(() =>
                        {
                            _isRecording = false;
                            HideStreamingOverlay();
                            SetError(ex.Message, ex.ToString());
                        });
                    }
                    finally
                    {
                        // Runs again on success and covers the exception path, so the flag cannot
                        // stay at 1.
                        Interlocked.Exchange(ref _startInFlight, 0);
                    }
                });
                return;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Pipeline start failed.");
                SetError(ex.Message, ex.ToString());
            }
        });
    }

    /// <summary>
    /// In hold mode, release stops the recording. In toggle mode, release is ignored, since the
    /// next press stops.
    /// </summary>
    private void HandleHotkeyReleased()
    {
        if (IsToggleDictationModeEnabled())
        {
            return;
        }

        RunOnUiThread(() =>
        {
            TryStopRecording(trackHotkeyRelease: true);
            // Runs after the stop so text deferred because of held modifiers is typed once the
            // keys are up.
            TryFlushPendingInjection();
        });
    }

    /// <summary>
    /// Stops the current recording. Timing bookkeeping is done on the calling thread, and the
    /// pipeline stop plus capture analysis runs in FinalizeStop, on a worker unless
    /// waitForCompletion asks for it inline.
    /// </summary>
    private void TryStopRecording(bool waitForCompletion = false, bool trackHotkeyRelease = false)
    {
        var commandSw = Stopwatch.StartNew();
        var pipeline = _pipeline;
        // Nothing to stop when no pipeline exists, or when neither the flag nor the pipeline says
        // a recording is active.
        if (pipeline is null || (!_isRecording && pipeline.State == PipelineState.Idle))
        {
            commandSw.Stop();
            return;
        }

        // Stop pressed while the start was still deferred — cancel cleanly.
        if (_pendingStartOnIdle)
        {
            // A start still waiting for Idle is simply cancelled; the pipeline is finishing the
            // earlier run on its own, so it is not stopped again.
            _pendingStartOnIdle = false;
            _logger.Information("Stop requested while start was deferred. Cancelling deferred start.");
            HideStreamingOverlay();
            _isRecording = false;
            UpdateTrayPresentation();
            commandSw.Stop();
            return;
        }

        // Only the caller that moves the flag from 0 to 1 runs FinalizeStop; any other caller
        // returns, after waiting first if waitForCompletion was asked.
        if (Interlocked.CompareExchange(ref _stopInFlight, 1, 0) != 0)
        {
            commandSw.Stop();
            RecordStopCallMainThreadMetric(commandSw.Elapsed.TotalMilliseconds);
            if (waitForCompletion)
            {
                WaitForStopCompletion();
            }
            return;
        }

        // Waits up to 2 s for a start still running on a worker, so Stop is not issued before
        // Start returns; after the timeout it proceeds anyway.
        if (Volatile.Read(ref _startInFlight) != 0)
        {
            SpinWait.SpinUntil(() => Volatile.Read(ref _startInFlight) == 0, TimeSpan.FromSeconds(2));
        }

        // The stop time is always recorded; the release time only when the stop came from a hotkey
        // release, so release-to-idle is measured for hold mode only.
        lock (_stopTimingLock)
        {
            _pendingStopRequestedAtUtc = DateTime.UtcNow;
            if (trackHotkeyRelease)
            {
                _pendingHotkeyReleasedAtUtc = DateTime.UtcNow;
            }
        }

        // Makes the coming Idle dismiss the processing overlay instead of only hiding the
        // streaming one.
        _awaitingFinalResult = true;
        _observability?.AddBreadcrumb(BreadcrumbCategory.Audio, BreadcrumbLevel.Info, "Recording stopped", new Dictionary<string, string>
        {
            ["trackHotkeyRelease"] = trackHotkeyRelease.ToString()
        });

        commandSw.Stop();
        RecordStopCallMainThreadMetric(commandSw.Elapsed.TotalMilliseconds);

        // From Dispose the stop runs on this thread, so capture has ended before resources are
        // released.
        if (waitForCompletion)
        {
            FinalizeStop(pipeline);
            return;
        }

        _ = Task.Run(() => FinalizeStop(pipeline));
    }

    /// <summary>
    /// Spins up to 3 s for another stop already in progress to finish, then returns even if it has
    /// not.
    /// </summary>
    private void WaitForStopCompletion()
    {
        SpinWait.SpinUntil(() => Volatile.Read(ref _stopInFlight) == 0, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Rebuilds the device submenu from the current device list and, if the saved device is
    /// missing, selects and persists the first device listed.
    /// </summary>
    private void RefreshInputDeviceMenu()
    {
        if (_inputDeviceMenu is null)
        {
            return;
        }

        // Items are cleared first, so the menu never mixes entries from two device lists.
        _inputDeviceMenu.Items.Clear();

        IReadOnlyList<AudioInputDevice> devices;
        try
        {
            devices = AudioCaptureService.ListInputDevices();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Unable to enumerate input devices.");
            _inputDeviceMenu.Items.Add(new MenuItem { Header = "Unable to enumerate devices", IsEnabled = false });
            return;
        }

        // With no devices the saved selection is left untouched, so it is picked again once that
        // device is back.
        if (devices.Count == 0)
        {
            _inputDeviceMenu.Items.Add(new MenuItem { Header = "No active microphones", IsEnabled = false });
            return;
        }

        // Device ids are compared case-insensitively; a blank or unknown id is replaced by the
        // first listed device and saved at once.
        if (string.IsNullOrWhiteSpace(_selectedInputDeviceId) ||
            !devices.Any(device => string.Equals(device.Id, _selectedInputDeviceId, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedInputDeviceId = devices[0].Id;
            PersistSelectedInputDevice();
        }

        foreach (var device in devices)
        {
            // Copied per device so each click handler captures its own id.
            var deviceId = device.Id;
            var item = new MenuItem
            {
                Header = device.FriendlyName,
                IsCheckable = true,
                IsChecked = string.Equals(deviceId, _selectedInputDeviceId, StringComparison.OrdinalIgnoreCase)
            };

            // A selection takes effect on the next start, since the device id is passed to
            // pipeline.Start and WarmDevice; a recording in progress keeps its device.
            item.Click += (_, _) =>
            {
                _selectedInputDeviceId = deviceId;
                PersistSelectedInputDevice();
                _state.DiagnosticDetail = $"Input device selected: {device.FriendlyName} @ {DateTime.Now:HH:mm:ss.fff}";
                if (!_isRecording)
                {
                    _state.StatusText = "Ready. Input Device: " + device.FriendlyName;
                    // Pre-warm device in background for faster next recording.
                    if (_capture is not null)
                    {
                        // Warming runs on a worker and any error is ignored, so the click is not
                        // held up by the device.
                        _ = Task.Run(() =>
                        {
                            try { _capture.WarmDevice(deviceId); }
                            catch { /* best effort */ }
                        });
                    }
                }

                // Rebuilt so the check mark moves to the chosen device.
                RefreshInputDeviceMenu();
                UpdateTrayPresentation();
            };
            _inputDeviceMenu.Items.Add(item);
        }
    }

    private void SetError(string message, string? detail = null)
    {
        // A built pipeline stays usable after a start, capture or transcription error, so only a
        // missing one makes the app not ready; the next press or tray start tries again.
        _state.IsReady = _state.IsReady && _pipeline is not null;
        // An error also resets the visible pipeline state, level, and streaming text to idle
        // values and hides the overlay.
        _state.PipelineState = PipelineState.Idle;
        _state.AudioLevel = 0;
        _state.IsStreamingActive = false;
        _state.PartialTranscription = "";
        _lastPartialRevision = 0;
        _state.StatusText = "Error: " + message;
        _state.ErrorDetail = string.IsNullOrWhiteSpace(detail) ? message : detail;
        _state.DiagnosticDetail = $"Error @ {DateTime.Now:HH:mm:ss.fff}";
        HideStreamingOverlay();
        UpdateTrayPresentation();
    }

    /// <summary>
    /// Collapses or shows the two developer-only menu items according to AppState.ShowDeveloperUi.
    /// </summary>
    private void UpdateDeveloperUiVisibility()
    {
        var visibility = _state.ShowDeveloperUi ? Visibility.Visible : Visibility.Collapsed;
        if (_copyLastErrorItem is not null)
        {
            _copyLastErrorItem.Visibility = visibility;
        }

        if (_copyDiagnosticsItem is not null)
        {
            _copyDiagnosticsItem.Visibility = visibility;
        }
    }

    /// <summary>
    /// Refreshes the tray icon, tooltip and start/stop item from the current state; called after
    /// nearly every state change.
    /// </summary>
    private void UpdateTrayPresentation()
    {
        _trayIcon.IconSource = TrayIconImageFactory.Create(_state.PipelineState, _state.IsReady);
        _trayIcon.ToolTipText = _state.StatusText;

        if (_toggleRecordingItem is not null)
        {
            // The item offers Stop while the flag or the pipeline says a run is active, so it also
            // covers a pipeline that is still finishing.
            var showStop = _pipeline is not null && (_isRecording || _pipeline.State != PipelineState.Idle);
            _toggleRecordingItem.Header = showStop ? "Stop Recording" : "Start Recording";
            // Disabled without a pipeline; with one, it stays enabled while not ready only if
            // there is a run to stop.
            _toggleRecordingItem.IsEnabled = _pipeline is not null && (_state.IsReady || showStop);
        }
    }

    /// <summary>
    /// Types text into the given or current foreground app, skipping an exact repeat and deferring
    /// when modifiers are held. Terminals use terminal typing; other apps use Unicode input and
    /// fall back to a clipboard paste if that throws. For a terminal the exception propagates to
    /// the caller.
    /// </summary>
    private void TryInjectTranscription(string text, ForegroundAppInfo? foregroundApp = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // When no app is given, the app is detected now, which may differ from the app at result
        // time.
        foregroundApp ??= _foregroundAppDetector.DetectForegroundApp();
        // A repeat of the last text into the same process within 2 s is dropped.
        if (ShouldSuppressDuplicateInjection(text, foregroundApp))
        {
            _logger.Information("Duplicate injection suppressed. Process={ProcessName} TextLength={TextLength}",
                foregroundApp?.ProcessName ?? "unknown", text.Length);
            return;
        }

        var isTerminal = foregroundApp?.IsTerminal == true;
        var primaryMethod = isTerminal ? TextInjectionMethod.TerminalTyping : TextInjectionMethod.UnicodeSendInput;

        try
        {
            // Held modifiers would combine with the typed keys, so the text is kept, with a delete
            // count of 0, for TryFlushPendingInjection.
            if (TextInjectionService.AreModifiersPressed())
            {
                _pendingInjectionText = text;
                _pendingInjectionApp = foregroundApp;
                _pendingInjectionDeleteCount = 0;
                _logger.Information("Deferring injection until modifiers released. RunId={RunId}", _activeRunId);
                return;
            }

            _logger.Information(
                "Injecting text. RunId={RunId} Process={ProcessName} Method={Method} TextLength={TextLength}",
                _activeRunId,
                foregroundApp?.ProcessName ?? "unknown",
                primaryMethod,
                text.Length);

            // Remembered only after a successful inject, so a failure does not block a retry as a
            // duplicate.
            _textInjectionService.InjectText(text, primaryMethod);
            RememberInjectedText(text, foregroundApp);
        }
        catch when (!isTerminal)
        {
            // The clipboard paste is not wrapped in a try, so a failure there also propagates to
            // the caller.
            _logger.Warning("Unicode injection failed for app {ProcessName}; falling back to clipboard paste.",
                foregroundApp?.ProcessName ?? "unknown");
            _textInjectionService.InjectText(text, TextInjectionMethod.ClipboardPaste);
            RememberInjectedText(text, foregroundApp);
        }
    }

    /// <summary>
    /// Sends text deferred by held modifiers once no modifier is down. Keys still held leave it
    /// pending for the next release.
    /// </summary>
    private void TryFlushPendingInjection()
    {
        if (string.IsNullOrWhiteSpace(_pendingInjectionText))
        {
            return;
        }

        if (TextInjectionService.AreModifiersPressed())
        {
            return;
        }

        // The pending fields are cleared before sending, so a failing send is not retried on the
        // next release.
        var text = _pendingInjectionText;
        var app = _pendingInjectionApp;
        var deleteCount = _pendingInjectionDeleteCount;
        _pendingInjectionText = null;
        _pendingInjectionApp = null;
        _pendingInjectionDeleteCount = 0;

        // A deferred cross-burst revision still deletes the earlier text before typing its own.
        if (deleteCount > 0)
        {
            var method = app?.IsTerminal == true
                ? TextInjectionMethod.TerminalTyping
                : TextInjectionMethod.UnicodeSendInput;
            // The replacement is sent as is; unlike TryInjectTranscription there is no duplicate
            // check, and a false return leaves the text unsent.
            if (_textInjectionService.ReplaceLastInjection(deleteCount, text, method))
            {
                RememberInjectedText(text, app);
            }

            return;
        }

        TryInjectTranscription(text, app);
    }

    /// <summary>
    /// Writes the captured samples to a timestamped WAV under the logs folder when
    /// ICEWHISPER_DEBUG_DUMP_WAV is "1" or "true" (any case). Write errors are only logged.
    /// </summary>
    private void DumpCapturedAudioIfEnabled(float[] samples)
    {
        if (samples.Length == 0)
        {
            return;
        }

        var debugDump = Environment.GetEnvironmentVariable("ICEWHISPER_DEBUG_DUMP_WAV");
        if (!string.Equals(debugDump, "1", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(debugDump, "true", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var capturesDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IceWhisper",
                "Logs",
                "captures");
            Directory.CreateDirectory(capturesDir);

            // Uses the first 8 hex digits of the run id, or "run-unknown" before any run, so a
            // dump can be matched to its log lines.
            var runId = _activeRunId == Guid.Empty ? "run-unknown" : "run-" + _activeRunId.ToString("N")[..8];
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            var path = Path.Combine(capturesDir, $"capture-{stamp}-{runId}.wav");

            // Written as 32-bit float mono at 16 kHz, the rate the stop analysis also assumes for
            // the samples.
            var waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(16000, 1);
            using var writer = new NAudio.Wave.WaveFileWriter(path, waveFormat);
            writer.WriteSamples(samples, 0, samples.Length);

            _logger.Information("Wrote debug capture WAV. RunId={RunId} Path={Path} Samples={Samples}",
                _activeRunId,
                path,
                samples.Length);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to write debug capture WAV.");
        }
    }

    /// <summary>
    /// True only when all hold: a previous injection exists, it was under 2 s ago, the text matches
    /// exactly (ordinal), and the process name matches ignoring case. Example: "Hello." into
    /// notepad, then "Hello." into NOTEPAD 1.5 s later is suppressed; at 2.5 s it is typed again.
    /// </summary>
    private bool ShouldSuppressDuplicateInjection(string text, ForegroundAppInfo? foregroundApp)
    {
        if (string.IsNullOrWhiteSpace(_lastInjectedText))
        {
            return false;
        }

        if ((DateTime.UtcNow - _lastInjectedAtUtc) > TimeSpan.FromSeconds(2))
        {
            return false;
        }

        if (!string.Equals(_lastInjectedText, text, StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(_lastInjectedProcessName, foregroundApp?.ProcessName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the text, target process and time used by the duplicate check.
    /// </summary>
    private void RememberInjectedText(string text, ForegroundAppInfo? foregroundApp)
    {
        _lastInjectedText = text;
        _lastInjectedProcessName = foregroundApp?.ProcessName;
        _lastInjectedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Maps each pipeline state to its tray and status text; an unknown value reads as Idle.
    /// </summary>
    private static string StatusFor(PipelineState state)
    {
        return state switch
        {
            PipelineState.Idle => "Idle",
            PipelineState.Capturing => "Listening...",
            PipelineState.SpeechDetected => "Speech detected...",
            PipelineState.Streaming => "Streaming partial transcript...",
            PipelineState.Transcribing => "Transcribing...",
            _ => "Idle"
        };
    }
    /// <summary>
    /// Flattens line breaks to spaces and cuts to maxChars plus "...". Example: a 130-character
    /// reason with max 120 gives 120 characters then "..."; a zero or negative max gives an empty
    /// string.
    /// </summary>
    private static string TruncateForStatus(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || maxChars <= 0)
        {
            return string.Empty;
        }

        var flattened = text.Replace("\r", " ").Replace("\n", " ");
        return flattened.Length <= maxChars ? flattened : flattened[..maxChars] + "...";
    }

    /// <summary>
    /// Display name order: app name, then process name, then "Custom Profile"; no profile means
    /// "Default".
    /// </summary>
    private static string ResolveProfileDisplayName(AppProfile? profile)
    {
        if (profile is null)
        {
            return "Default";
        }

        if (!string.IsNullOrWhiteSpace(profile.AppName))
        {
            return profile.AppName;
        }

        if (!string.IsNullOrWhiteSpace(profile.AppProcessName))
        {
            return profile.AppProcessName;
        }

        return "Custom Profile";
    }

    /// <summary>
    /// Summarises a post-processing result for the status window. A fallback reason wins; otherwise
    /// transforms, timings and inject mode are shown, e.g. "Transforms: none; det 3 ms; ai 0 ms;
    /// auto-insert".
    /// </summary>
    private static string BuildPostProcessingStatus(TextPostProcessingResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.FallbackReason))
        {
            return $"Fallback: {TruncateForStatus(result.FallbackReason, 120)}";
        }

        var transforms = result.AppliedTransforms.Count == 0
            ? "none"
            : string.Join(", ", result.AppliedTransforms);
        var injectMode = result.ShouldInject ? "auto-insert" : "manual review";
        return $"Transforms: {transforms}; det {result.DeterministicLatencyMs:F0} ms; ai {result.AiLatencyMs:F0} ms; {injectMode}";
    }

    /// <summary>
    /// Runs the action inline on the UI thread, otherwise blocks the caller until the dispatcher
    /// has run it, so callers see the UI changes done on return.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Invoke is synchronous, so a worker calling this while the UI thread is itself waiting on
        // that worker would block both; the _startInFlight ordering relies on this.
        dispatcher.Invoke(action);
    }

    /// <summary>
    /// Returns RMS and absolute peak. Example: samples 0.5 and -0.5 give RMS sqrt((0.25+0.25)/2) =
    /// 0.5 and peak 0.5; an empty array gives zeros.
    /// </summary>
    private static (double RmsLevel, float PeakSample) MeasureAudio(float[] samples)
    {
        if (samples.Length == 0)
        {
            return (0d, 0f);
        }

        double sumSquares = 0;
        float peak = 0;
        foreach (var sample in samples)
        {
            var abs = MathF.Abs(sample);
            if (abs > peak)
            {
                peak = abs;
            }

            // Squares are summed in double, so long captures do not lose precision in the sum.
            sumSquares += sample * sample;
        }

        var rms = Math.Sqrt(sumSquares / samples.Length);
        return (rms, peak);
    }

    /// <summary>
    /// Accepts "1", "true" or "yes" in any case; anything else, including unset, turns the
    /// developer UI off.
    /// </summary>
    private static bool IsDeveloperModeEnabledByDefault()
    {
        var envFlag = Environment.GetEnvironmentVariable("ICEWHISPER_DEVELOPER_UI");
        if (string.IsNullOrWhiteSpace(envFlag))
        {
            return false;
        }

        return envFlag.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               envFlag.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               envFlag.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does the slow part of a stop and hands the outcome to the UI thread. A failure shows an
    /// error, success applies the summary, plays the stop tone and shows the processing overlay;
    /// either way _isRecording is cleared and _stopInFlight released.
    /// </summary>
    private void FinalizeStop(DictationPipeline pipeline)
    {
        var stopSw = Stopwatch.StartNew();
        StopComputation? result = null;
        Exception? error = null;

        // Errors are caught here so the UI step below always runs and the in-flight flag is always
        // released.
        try
        {
            result = ComputeStopResult(pipeline);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            stopSw.Stop();
        }

        try
        {
            _logger.Information("[UX] stop_pipeline_background_ms={StopPipelineBackgroundMs:F2}", stopSw.Elapsed.TotalMilliseconds);
            // Blocks this worker until the UI thread has applied the result; when called inline
            // from Dispose it runs directly.
            RunOnUiThread(() =>
            {
                try
                {
                    if (error is not null)
                    {
                        _logger.Error(error, "Pipeline stop failed.");
                        SetError(error.Message, error.ToString());
                        return;
                    }

                    // Unreachable in practice once error is null, since a successful compute
                    // always returns a value; kept as a guard.
                    if (result is null)
                    {
                        return;
                    }

                    ApplyStopResult(result.Value);
                    PlaySoundCue(isStart: false);
                    // The overlay switches to processing while the final transcript is produced;
                    // it is dismissed by the final result, by Idle, or by the 10 s timeout.
                    ShowProcessingOverlay();
                }
                finally
                {
                    // Cleared in a finally so a failing step above still leaves the recording flag
                    // and tray correct.
                    _isRecording = false;
                    UpdateTrayPresentation();
                }
            });
        }
        finally
        {
            // Released only after the UI step has finished, so a waiting Dispose sees the whole
            // stop done.
            Interlocked.Exchange(ref _stopInFlight, 0);
        }
    }

    /// <summary>
    /// Runs on a worker thread, or inline when Dispose waits for the stop. It only computes text,
    /// and the UI-thread work is left to ApplyStopResult.
    /// </summary>
    private StopComputation ComputeStopResult(DictationPipeline pipeline)
    {
        // Stops the pipeline and returns the captured samples; the dump and the checks below all
        // work on this array.
        var capturedAudio = pipeline.Stop();
        DumpCapturedAudioIfEnabled(capturedAudio);

        // Capture counters are formatted into one line; without them, the previous line is reused.
        var diagnostics = _capture?.GetDiagnostics();
        var captureDiagnostics = _lastCaptureDiagnostics;
        if (diagnostics is not null)
        {
            captureDiagnostics =
                $"device={diagnostics.ActiveDeviceId ?? "unknown"} " +
                $"format={diagnostics.InputWaveFormat} " +
                $"callbacks={diagnostics.DataCallbacks} " +
                $"rawBytes={diagnostics.RawBytesTotal} " +
                $"rawNonZeroBytes={diagnostics.RawBytesNonZero} " +
                $"rawNonZeroRatio={diagnostics.RawBytesNonZeroRatio:F6}";
        }
        var (rmsLevel, peakSample) = MeasureAudio(capturedAudio);
        string statusText;
        string errorDetail;

        // Zero samples means nothing was recorded at all, usually the wrong device or no
        // microphone permission.
        if (capturedAudio.Length == 0)
        {
            var stopSummary = $"samples=0 rms={rmsLevel:F6} peak={peakSample:F6}";
            statusText = "No audio captured. Check microphone selection/permissions and try again.";
            errorDetail = "Capture returned 0 samples.";
            return new StopComputation(
                capturedAudio.Length,
                pipeline.State,
                stopSummary,
                captureDiagnostics,
                statusText,
                errorDetail,
                $"Stop summary: {stopSummary} @ {DateTime.Now:HH:mm:ss.fff}");
        }

        // Under 1024 samples, 64 ms at 16 kHz, is reported as too short, e.g. 800 samples gives
        // "Very short capture (800 samples)".
        if (capturedAudio.Length < 1024)
        {
            var stopSummary = $"samples={capturedAudio.Length} rms={rmsLevel:F6} peak={peakSample:F6}";
            statusText = $"Very short capture ({capturedAudio.Length} samples). Hold recording longer and try again.";
            errorDetail = $"Capture length: {capturedAudio.Length} samples.";
            return new StopComputation(
                capturedAudio.Length,
                pipeline.State,
                stopSummary,
                captureDiagnostics,
                statusText,
                errorDetail,
                $"Stop summary: {stopSummary} @ {DateTime.Now:HH:mm:ss.fff}");
        }

        // Duration assumes 16 kHz: 24000 samples gives 1.50 s.
        var seconds = capturedAudio.Length / 16000.0;
        var stopSummaryMain = $"samples={capturedAudio.Length} seconds={seconds:F2} rms={rmsLevel:F6} peak={peakSample:F6}";
        // A peak at or below 0.000001 counts as silence from the device, so the error detail
        // carries the capture diagnostics too.
        if (peakSample <= 0.000001f)
        {
            statusText = "No microphone signal detected. Choose a different Input Device and try again.";
            errorDetail = $"Capture had zero signal. {stopSummaryMain}. {captureDiagnostics}";
        }
        else
        {
            statusText = $"Captured {capturedAudio.Length} samples ({seconds:F2}s). Processing...";
            errorDetail = $"Capture length: {capturedAudio.Length} samples.";
        }

        return new StopComputation(
            capturedAudio.Length,
            pipeline.State,
            stopSummaryMain,
            captureDiagnostics,
            statusText,
            errorDetail,
            $"Stop summary: {stopSummaryMain} @ {DateTime.Now:HH:mm:ss.fff}");
    }

    /// <summary>
    /// Copies the computed summaries into the state and fields on the UI thread and logs them; it
    /// makes no decisions of its own.
    /// </summary>
    private void ApplyStopResult(StopComputation result)
    {
        _lastCaptureDiagnostics = result.CaptureDiagnostics;
        _lastStopSummary = result.StopSummary;
        _state.StatusText = result.StatusText;
        _state.ErrorDetail = result.ErrorDetail;
        _state.DiagnosticDetail = result.DiagnosticDetail;
        _logger.Information(
            "Stop requested. CapturedSamples={CapturedSamples} PipelineState={PipelineState}",
            result.CapturedSamples,
            result.PipelineStateAfterStop);
        _logger.Information("Stop summary: {StopSummary}", _lastStopSummary);
    }

    /// <summary>
    /// Logs how long the stop call held its calling thread, with the rolling p95, and warns above
    /// the configured threshold.
    /// </summary>
    private void RecordStopCallMainThreadMetric(double elapsedMs)
    {
        double p95;
        int count;
        // The series is shared with the transition metrics, so recording goes under the same lock.
        lock (_stopTimingLock)
        {
            p95 = _stopCallMainThreadSeries.Record(elapsedMs);
            count = _stopCallMainThreadSeries.Count;
        }

        _logger.Information(
            "[UX] stop_call_main_thread_ms={StopCallMainThreadMs:F2} p95={StopCallMainThreadP95:F2} samples={SampleCount}",
            elapsedMs,
            p95,
            count);

        // With the default threshold of 100 ms, a 140 ms stop call logs a warning as well.
        if (elapsedMs > _stopStallWarnMs)
        {
            _logger.Warning(
                "[UX] stop_call_main_thread_ms exceeded threshold: {StopCallMainThreadMs:F2} > {StopStallWarnMs:F2}",
                elapsedMs,
                _stopStallWarnMs);
        }
    }

    /// <summary>
    /// Called on Idle. It turns the pending stop and release timestamps into stop-to-idle and
    /// release-to-idle durations and clears them, so a later Idle without a new stop logs nothing.
    /// </summary>
    private void RecordStopTransitionMetrics()
    {
        var idleAtUtc = DateTime.UtcNow;
        double? stopToIdleMs = null;
        double? stopToIdleP95 = null;
        var stopSamples = 0;

        double? hotkeyReleaseToIdleMs = null;
        double? hotkeyReleaseToIdleP95 = null;
        var hotkeySamples = 0;

        lock (_stopTimingLock)
        {
            // A stop requested at 12:00:00.000 and Idle at 12:00:00.350 records 350 ms.
            if (_pendingStopRequestedAtUtc is DateTime requestedAt)
            {
                stopToIdleMs = (idleAtUtc - requestedAt).TotalMilliseconds;
                stopToIdleP95 = _stopToIdleSeries.Record(stopToIdleMs.Value);
                stopSamples = _stopToIdleSeries.Count;
                _pendingStopRequestedAtUtc = null;
            }

            // Set only for stops caused by a hotkey release, so toggle-mode and tray stops log no
            // release-to-idle value.
            if (_pendingHotkeyReleasedAtUtc is DateTime releasedAt)
            {
                hotkeyReleaseToIdleMs = (idleAtUtc - releasedAt).TotalMilliseconds;
                hotkeyReleaseToIdleP95 = _hotkeyReleaseToIdleSeries.Record(hotkeyReleaseToIdleMs.Value);
                hotkeySamples = _hotkeyReleaseToIdleSeries.Count;
                _pendingHotkeyReleasedAtUtc = null;
            }
        }

        if (stopToIdleMs is not null && stopToIdleP95 is not null)
        {
            _logger.Information(
                "[UX] stop_to_idle_ms={StopToIdleMs:F2} p95={StopToIdleP95:F2} samples={SampleCount}",
                stopToIdleMs.Value,
                stopToIdleP95.Value,
                stopSamples);
        }

        if (hotkeyReleaseToIdleMs is not null && hotkeyReleaseToIdleP95 is not null)
        {
            _logger.Information(
                "[UX] hotkey_release_to_idle_ms={HotkeyReleaseToIdleMs:F2} p95={HotkeyReleaseToIdleP95:F2} samples={SampleCount}",
                hotkeyReleaseToIdleMs.Value,
                hotkeyReleaseToIdleP95.Value,
                hotkeySamples);
        }
    }

    /// <summary>
    /// Reads ICEWHISPER_UI_STOP_STALL_WARN_MS as an invariant-culture number; unset, unparsable,
    /// zero or negative values give 100 ms.
    /// </summary>
    private static double ResolveStopStallWarnMs()
    {
        const double fallback = 100d;

        if (!double.TryParse(
                Environment.GetEnvironmentVariable("ICEWHISPER_UI_STOP_STALL_WARN_MS"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            return fallback;
        }

        return parsed > 0 ? parsed : fallback;
    }

    /// <summary>
    /// Creates the overlay on first use and shows it in streaming mode; the text argument is not
    /// used by this method.
    /// </summary>
    private void ShowStreamingOverlay(string text)
    {
        _frostOverlay ??= CreateFrostOverlay();
        _frostOverlay.ShowStreaming();
    }

    private void HideStreamingOverlay()
    {
        _frostOverlay?.HideOverlay();
    }

    /// <summary>
    /// Shows the processing overlay and starts a 10 s safety timer. The timer hides it only if no
    /// new recording started (same generation) and it is still visible, so a missing final result
    /// cannot leave it on screen.
    /// </summary>
    private void ShowProcessingOverlay()
    {
        _frostOverlay ??= CreateFrostOverlay();
        _frostOverlay.ShowProcessing();

        // Captured now; a new start increments the generation and disables this timer's hiding.
        var gen = _finalResultGeneration;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The timer fires once and stops itself; if the overlay was already dismissed, nothing
            // happens.
            if (_finalResultGeneration == gen && _frostOverlay?.IsVisible == true)
            {
                _logger.Warning("Processing overlay safety timeout — force dismissing.");
                _awaitingFinalResult = false;
                _frostOverlay.HideOverlay();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Dismisses the overlay if one exists.
    /// </summary>
    private void DismissOverlay()
    {
        _frostOverlay?.Dismiss();
    }

    /// <summary>
    /// New overlays sit at the top only when the setting is "Top" (any case); every other value
    /// places it at the default position.
    /// </summary>
    private FrostOverlayWindow CreateFrostOverlay()
    {
        var pos = _appSettings.General.OverlayPosition;
        var overlay = new FrostOverlayWindow();
        overlay.SetPositionTop(string.Equals(pos, "Top", StringComparison.OrdinalIgnoreCase));
        // Animations start only once the window has loaded.
        overlay.Loaded += (_, _) => overlay.StartAnimations();
        return overlay;
    }

    /// <summary>
    /// Toggle mode is on if either the hotkey's ToggleMode flag or the general DictationMode
    /// "Toggle" (any case) says so.
    /// </summary>
    private bool IsToggleDictationModeEnabled()
    {
        return _appSettings.Hotkey.ToggleMode ||
               string.Equals(_appSettings.General.DictationMode, "Toggle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Segment finals are allowed only in toggle mode with the Parakeet engine; hold mode and
    /// Whisper get false.
    /// </summary>
    private bool ShouldAllowSegmentFinals()
    {
        return IsToggleDictationModeEnabled() && _activeEngine is ParakeetEngine;
    }

    /// <summary>
    /// Drops the pipeline first, then disposes the engine, VAD scorer and capture, leaving every
    /// pipeline field null for the next TryInitializePipeline.
    /// </summary>
    private void DisposePipelineResources()
    {
        _pipeline = null;
        _asrEngine = null; // non-owning reference to whichever engine was passed to DictationPipeline
        _activeEngine?.Dispose();
        _activeEngine = null;
        _vadScorer?.Dispose();
        _vadScorer = null;
        _capture?.Dispose();
        _capture = null;
    }

    /// <summary>
    /// Uses the ONNX formatter, wrapped with the rule-based one as fallback, when a model id is set
    /// and its model is available; otherwise only the rule-based formatter. The ONNX engine is also
    /// stored for later disposal.
    /// </summary>
    private IAiFormatterEngine BuildFormatterEngine(string? formatterModelId, FormatterModelManager formatterModelManager)
    {
        if (formatterModelId is not null && formatterModelManager.IsModelAvailable(formatterModelId))
        {
            var onnxEngine = new OnnxGenAiFormatterEngine(formatterModelManager.ModelDirectory(formatterModelId));
            _onnxFormatterEngine = onnxEngine;
            return new FallbackFormatterEngine(onnxEngine, new RuleBasedFormatterEngine());
        }

        return new RuleBasedFormatterEngine();
    }

    /// <summary>
    /// Swaps the post-processor's AI formatter for one built from the new model id, releasing the
    /// previous ONNX engine first.
    /// </summary>
    private void RebuildFormatterEngine(string? newFormatterModelId)
    {
        // Dispose old ONNX engine before replacing.
        _onnxFormatterEngine?.Dispose();
        _onnxFormatterEngine = null;

        var newEngine = BuildFormatterEngine(newFormatterModelId, _formatterModelManager);
        _textPostProcessor.ReplaceAiFormatter(new AiFormatter(newEngine));
        _logger.Information("Formatter engine rebuilt. ModelId={ModelId}", newFormatterModelId ?? "(none)");
    }

    /// <summary>
    /// Adds non-blank text to history; write errors are only logged, so a history failure never
    /// blocks dictation.
    /// </summary>
    private void SaveHistoryEntry(string text, string? processName, double latencyMs)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            _historyStore.AddEntry(text, processName, latencyMs);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Unable to write transcription history entry.");
        }
    }

    /// <summary>
    /// Device listing for the settings window; an enumeration failure is logged and gives an empty
    /// list.
    /// </summary>
    private IReadOnlyList<AudioInputDevice> TryListInputDevices()
    {
        try
        {
            return AudioCaptureService.ListInputDevices();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Unable to enumerate input devices for settings window.");
            return Array.Empty<AudioInputDevice>();
        }
    }

    /// <summary>
    /// Writes the selected device into the settings and saves at once, bypassing the debounce; a
    /// save failure is only logged and the in-memory selection stays.
    /// </summary>
    private void PersistSelectedInputDevice()
    {
        try
        {
            _appSettings = _appSettings with
            {
                Advanced = _appSettings.Advanced with
                {
                    DefaultInputDeviceId = _selectedInputDeviceId
                }
            };
            _appSettingsStore.Save(_appSettings);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Unable to persist selected input device.");
        }
    }

    /// <summary>
    /// Status text for the settings window, based on whether the selected model's files resolve;
    /// any resolve error reports the model as not ready.
    /// </summary>
    private string BuildModelStatusText()
    {
        try
        {
            var selectedModel = ResolveSelectedModel();
            if (selectedModel.EngineType == AsrEngineType.WhisperNet)
            {
                var whisperPaths = ModelPathResolver.ResolveWhisper(selectedModel.Id);
                return whisperPaths is null
                    ? $"Not installed: {selectedModel.DisplayName}"
                    : $"Ready: {Path.GetFileName(whisperPaths.ModelFilePath)}";
            }

            var paths = ModelPathResolver.ResolveParakeet();
            return $"Ready: {Path.GetFileName(paths.EncoderPath)} + {Path.GetFileName(paths.DecoderPath)}";
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Unable to resolve model status for settings view.");
            return "Model not ready. Run onboarding setup to download/verify models.";
        }
    }

    /// <summary>
    /// Resolves the selected model's registry entry; a blank id means "parakeet-tdt-0.6b". An id
    /// the registry rejects is replaced by that default and saved immediately. If the default
    /// itself cannot be resolved, the exception propagates.
    /// </summary>
    private ModelRegistryEntry ResolveSelectedModel()
    {
        var selectedId = _appSettings.Model.SelectedModelId;
        if (string.IsNullOrWhiteSpace(selectedId))
        {
            selectedId = "parakeet-tdt-0.6b";
        }

        try
        {
            return ModelManager.ResolveRegistryEntry(selectedId);
        }
        catch
        {
            var fallback = ModelManager.ResolveRegistryEntry("parakeet-tdt-0.6b");
            _appSettings = _appSettings with
            {
                Model = _appSettings.Model with
                {
                    SelectedModelId = fallback.Id
                }
            };
            _appSettingsStore.Save(_appSettings);
            return fallback;
        }
    }

    /// <summary>
    /// Maps the language setting to a Whisper code after trimming and lower-casing: "English" gives
    /// "en", "Auto" gives "auto", blank or anything else such as "French" gives "en".
    /// </summary>
    private static string ResolveLanguageCode(string selectedLanguage)
    {
        if (string.IsNullOrWhiteSpace(selectedLanguage))
        {
            return "en";
        }

        return selectedLanguage.Trim().ToLowerInvariant() switch
        {
            "english" => "en",
            "auto" => "auto",
            _ => "en"
        };
    }

    /// <summary>
    /// Plays the start or stop tone when sound effects are enabled; playback errors are logged at
    /// debug level only.
    /// </summary>
    private void PlaySoundCue(bool isStart)
    {
        if (!_appSettings.General.SoundEffectsEnabled)
        {
            return;
        }

        try
        {
            if (isStart)
            {
                _toneSoundPlayer.PlayStartTone();
            }
            else
            {
                _toneSoundPlayer.PlayStopTone();
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Unable to play sound cue.");
        }
    }

    /// <summary>
    /// Registers the gesture currently in the settings, or Shift+Caps if blank, and saves the
    /// gesture the manager reports back. On failure it registers the fallback gesture, restores the
    /// fallback hotkey settings, optionally shows a message box, and returns false.
    /// </summary>
    private bool TryApplyHotkeySettings(HotkeySettings fallback, bool showUiErrors)
    {
        // Reads the new gesture from _appSettings, which the caller has already updated; the
        // parameter only supplies the fallback.
        var gesture = string.IsNullOrWhiteSpace(_appSettings.Hotkey.Gesture)
            ? "Shift+Caps"
            : _appSettings.Hotkey.Gesture;

        try
        {
            _hotkeyManager.Unregister();
            _hotkeyManager.Register(gesture);
            // The gesture stored is the one the manager reports after registering, which may be
            // written differently from the input.
            _appSettings = _appSettings with
            {
                Hotkey = _appSettings.Hotkey with
                {
                    Gesture = _hotkeyManager.Gesture
                }
            };
            _appSettingsStore.Save(_appSettings);
            return true;
        }
        catch (Exception ex)
        {
            // The whole Hotkey section, not only the gesture, is reverted to the fallback below.
            _logger.Error(ex, "Global hotkey registration failed for gesture {Gesture}.", gesture);

            try
            {
                _hotkeyManager.Unregister();
                var fallbackGesture = string.IsNullOrWhiteSpace(fallback.Gesture)
                    ? "Shift+Caps"
                    : fallback.Gesture;
                _hotkeyManager.Register(fallbackGesture);
                _appSettings = _appSettings with
                {
                    Hotkey = fallback with
                    {
                        Gesture = _hotkeyManager.Gesture
                    }
                };
                // Saved through the debounced save, which replaces a pending save of the settings
                // that still name the failing gesture instead of being overwritten by it.
                ScheduleDebouncedSettingsSave(_postProcessingSettings, _appSettings);
            }
            catch (Exception fallbackEx)
            {
                _logger.Error(fallbackEx, "Failed to restore fallback hotkey gesture.");
            }

            // With showUiErrors false, as at startup, the failure is only logged and reported
            // through the return value.
            if (showUiErrors)
            {
                MessageBox.Show(
                    $"Unable to apply hotkey gesture '{gesture}'.\n{ex.Message}",
                    "IceWhisper",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            return false;
        }
    }

    /// <summary>
    /// Carries everything the worker computes during a stop to ApplyStopResult on the UI thread, so
    /// the worker writes no shared state itself.
    /// </summary>
    private readonly record struct StopComputation(
        int CapturedSamples,
        PipelineState PipelineStateAfterStop,
        string StopSummary,
        string CaptureDiagnostics,
        string StatusText,
        string ErrorDetail,
        string DiagnosticDetail);

    /// <summary>
    /// Keeps the last N latency samples and reports their 95th percentile on each record. It has no
    /// locking; callers hold _stopTimingLock.
    /// </summary>
    private sealed class LatencySeries
    {
        private readonly int _capacity;
        private readonly List<double> _values = [];

        public LatencySeries(int capacity)
        {
            // A capacity below 1 is raised to 1.
            _capacity = Math.Max(1, capacity);
        }

        public int Count => _values.Count;

        /// <summary>
        /// Adds a sample, with negatives clamped to 0, drops the oldest when full, and returns the
        /// p95 of the window including the new sample.
        /// </summary>
        public double Record(double valueMs)
        {
            var clamped = Math.Max(0, valueMs);
            // Once full, each record removes the oldest sample, so with capacity 64 the window
            // always holds the latest 64.
            if (_values.Count == _capacity)
            {
                _values.RemoveAt(0);
            }

            _values.Add(clamped);
            return Percentile(0.95);
        }

        /// <summary>
        /// Nearest-rank percentile over a sorted copy: the value at position ceil(count × rank),
        /// counted from 1.
        /// </summary>
        private double Percentile(double rank)
        {
            if (_values.Count == 0)
            {
                return 0;
            }

            var sorted = _values.OrderBy(value => value).ToArray();
            // For 64 samples at rank 0.95, ceil(60.8) - 1 = 60, the 61st smallest; for a single
            // sample, ceil(0.95) - 1 = 0.
            var index = (int)Math.Ceiling(sorted.Length * rank) - 1;
            index = Math.Clamp(index, 0, sorted.Length - 1);
            return sorted[index];
        }
    }
}
