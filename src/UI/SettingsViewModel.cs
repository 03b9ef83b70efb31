/*
 * Holds the editable state of the settings window so WPF can bind to it. The state covers general,
 * model, hotkey, streaming, input-device and post-processing options, the formatter model, app
 * profiles and custom vocabulary. The constructor fills the fields from saved snapshots, replaces
 * blank strings with defaults, clamps tuning values, and builds the ASR and formatter catalogs
 * from their registries. Setters of saved values raise PropertyChanged and restart a 500 ms
 * debounce timer. When the timer fires, the class builds fresh snapshots, raises SettingsChanged
 * with both the new and the last-saved values, and then stores the new ones as last saved. Outside
 * code drives the per-item download progress through the Begin, Update and End methods.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.PostProcessing;

namespace IceWhisper.UI;

/// <summary>
/// Only raises change notifications for its own properties. Each catalog item raises its own, so a
/// row refreshes when its flags are recomputed by the sync helpers further down.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raised only from FireSettingsChanged, which runs when the debounce timer ticks. It carries
    /// the current snapshots along with the previously saved ones, so a handler can compare them
    /// and react only to what changed.
    /// </summary>
    public event Action<SettingsChangedEventArgs>? SettingsChanged;

    private bool _isEnabled;
    private bool _aiFormattingEnabled;
    private bool _voiceCommandsEnabled;
    private TextFormattingMode _selectedMode;
    private string? _selectedFormatterModelId;
    private string _formatterModelStatus = "Not installed";
    private double _formatterDownloadPercent;
    private string _formatterProgressText = string.Empty;
    private bool _formatterDownloading;
    /// <summary>
    /// Set by BeginFormatterModelDownload and cleared by EndFormatterModelDownload.
    /// SyncFormatterCatalogPresentation reads it to treat the target item as busy while
    /// FormatterDownloading is true.
    /// </summary>
    private string? _activeFormatterDownloadModelId;
    private AppProfile? _selectedProfile;
    private bool _launchAtLogin;
    private bool _soundEffectsEnabled = true;
    private string _selectedDictationMode = "PushToTalk";
    private string _selectedOverlayPosition = "Top";
    private string _selectedModelId = "parakeet-tdt-0.6b";
    private string _selectedLanguage = "English";
    private double _speedAccuracyBias = 70;
    private string _modelStatusText = "Model status integration in progress.";
    private string _selectedModelInstallStatus = string.Empty;
    private string _modelActionStatus = string.Empty;
    private bool _isModelActionInProgress;
    private string _hotkeyGesture = "Shift+Caps";
    private bool _hotkeyToggleMode;
    private double _vadSensitivity = 0.5;
    /// <summary>
    /// The streaming defaults come from StreamingTuning. Every later write passes through the
    /// matching Clamp method, so these fields stay inside the ranges that StreamingTuning defines.
    /// </summary>
    private int _streamingChunkMs = StreamingTuning.DefaultChunkMs;
    private int _streamingLeftContextMs = StreamingTuning.DefaultLeftContextMs;
    private int _streamingRightContextMs;
    private int _whisperUpdateIntervalMs = WhisperTuning.DefaultUpdateIntervalMs;
    private bool _debugLoggingEnabled;
    private string? _selectedInputDeviceId;
    private int _selectedSidebarIndex;
    /// <summary>
    /// A cloned copy of the vocabulary, rebuilt from the editable collections after each vocabulary
    /// edit and each save. The collections below are the values the UI edits.
    /// </summary>
    private CustomVocabularySnapshot _customVocabularySnapshot = new();
    /// <summary>
    /// Debounce timer. It is created at the end of the constructor, so no setter that calls
    /// ScheduleAutoSave may run before that point, or it would hit a null timer.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Baselines reported as Previous* in the next SettingsChanged event. They are replaced after
    /// each event and by the Apply methods.
    /// </summary>
    private AppSettingsSnapshot? _lastSavedAppSettings;
    private PostProcessingSettings? _lastSavedPostProcessingSettings;

    /// <summary>
    /// Writes the backing fields directly instead of going through the setters. This keeps
    /// construction from scheduling a save, and it is required because _autoSaveTimer does not
    /// exist until near the end.
    /// </summary>
    public SettingsViewModel(
        PostProcessingSettings currentSettings,
        IReadOnlyList<AppProfile> existingProfiles,
        IReadOnlyList<AudioInputDevice> availableInputDevices,
        string? selectedInputDeviceId,
        string modelStatusText,
        AppSettingsSnapshot appSettings,
        CustomVocabularySnapshot? customVocabularySnapshot = null)
    {
        _isEnabled = currentSettings.IsEnabled;
        _aiFormattingEnabled = currentSettings.AiFormattingEnabled;
        _voiceCommandsEnabled = currentSettings.VoiceCommandsEnabled;
        _selectedMode = currentSettings.SelectedMode;
        _selectedFormatterModelId = currentSettings.SelectedFormatterModelId;
        _launchAtLogin = appSettings.General.LaunchAtLogin;
        _soundEffectsEnabled = appSettings.General.SoundEffectsEnabled;
        // A blank or whitespace value falls back to the built-in default. ApplyAppSettings repeats
        // the same rule through the setters.
        _selectedDictationMode = string.IsNullOrWhiteSpace(appSettings.General.DictationMode) ? "PushToTalk" : appSettings.General.DictationMode;
        _selectedOverlayPosition = string.IsNullOrWhiteSpace(appSettings.General.OverlayPosition) ? "Top" : appSettings.General.OverlayPosition;
        _selectedModelId = string.IsNullOrWhiteSpace(appSettings.Model.SelectedModelId) ? "parakeet-tdt-0.6b" : appSettings.Model.SelectedModelId;
        _selectedLanguage = string.IsNullOrWhiteSpace(appSettings.Model.Language) ? "English" : appSettings.Model.Language;
        _speedAccuracyBias = appSettings.Model.SpeedAccuracyBias;
        // A blank status from the caller keeps the placeholder text from the field initializer.
        _modelStatusText = string.IsNullOrWhiteSpace(modelStatusText) ? _modelStatusText : modelStatusText;
        _hotkeyGesture = string.IsNullOrWhiteSpace(appSettings.Hotkey.Gesture) ? "Shift+Caps" : appSettings.Hotkey.Gesture;
        _hotkeyToggleMode = appSettings.Hotkey.ToggleMode;
        _vadSensitivity = appSettings.Advanced.VadSensitivity;
        // Stored values may be out of range, so they are clamped on load. For example, a stored
        // chunk size below StreamingTuning's minimum loads as that minimum.
        _streamingChunkMs = StreamingTuning.ClampChunkMs(appSettings.Advanced.StreamingChunkMs);
        _streamingLeftContextMs = StreamingTuning.ClampLeftContextMs(appSettings.Advanced.StreamingLeftContextMs);
        _streamingRightContextMs = StreamingTuning.ClampRightContextMs(appSettings.Advanced.StreamingRightContextMs);
        _whisperUpdateIntervalMs = WhisperTuning.ClampUpdateIntervalMs(appSettings.Model.WhisperUpdateIntervalMs);
        _debugLoggingEnabled = appSettings.Advanced.DebugLoggingEnabled;
        // Each label is the display name plus an engine tag. A WhisperNet entry gets "
        // (whisper.cpp)", and every other engine type gets " (ONNX)".
        ModelOptions = ModelManager.Registry
            .Select(entry => new ModelOption(entry.Id, entry.DisplayName + " (" + (entry.EngineType == AsrEngineType.WhisperNet ? "whisper.cpp" : "ONNX") + ")", entry.EngineType))
            .ToArray();
        // One catalog row per registry entry. Native punctuation is flagged only for WhisperNet
        // entries. Install state and flags are filled in later by RefreshModelInstallationState.
        ModelCatalog = new ObservableCollection<ModelCatalogItem>(ModelManager.Registry.Select(entry => new ModelCatalogItem
        {
            Id = entry.Id,
            DisplayName = entry.DisplayName,
            EngineType = entry.EngineType,
            EngineBadge = entry.EngineType == AsrEngineType.WhisperNet ? "whisper.cpp" : "ONNX",
            SizeLabel = FormatSize(entry.SizeBytes),
            HasNativePunctuation = entry.EngineType == AsrEngineType.WhisperNet
        }));
        // Every formatter row starts as "Not installed". Real install state only appears after the
        // caller passes an install check to RefreshFormatterCatalogInstallStatus.
        FormatterCatalog = new ObservableCollection<FormatterCatalogItem>(FormatterModelManager.AvailableModels.Select(model => new FormatterCatalogItem
        {
            Id = model.Id,
            DisplayName = model.DisplayName,
            SizeLabel = FormatSize(model.ApproxSizeBytes),
            StatusText = "Not installed"
        }));
        // A stored id that matches no registry entry, compared case-insensitively, is replaced by
        // the default model id.
        if (ModelOptions.All(option => !string.Equals(option.Id, _selectedModelId, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedModelId = "parakeet-tdt-0.6b";
        }

        // Must run after ModelCatalog exists, because it also syncs each catalog row's selection
        // and install flags.
        RefreshModelInstallationState();
        InputDevices = availableInputDevices
            .Select(device => new AudioInputDeviceOption(device.Id, device.FriendlyName))
            .ToArray();
        // Prefers the device id the caller passes in, then the stored default, then the first
        // available device. It returns null when there are no devices.
        _selectedInputDeviceId = ResolveDefaultInputDeviceId(
            InputDevices,
            selectedInputDeviceId,
            appSettings.Advanced.DefaultInputDeviceId);
        FormattingModes = Enum.GetValues<TextFormattingMode>();
        // Profiles are deep-cloned, so edits in the editor change these copies and not the
        // caller's AppProfile objects.
        Profiles = new ObservableCollection<AppProfile>(existingProfiles.Select(CloneAppProfile));
        SelectedProfile = Profiles.FirstOrDefault();
        // A null snapshot is treated as an empty vocabulary.
        SetCustomVocabularySnapshot(customVocabularySnapshot ?? new CustomVocabularySnapshot());
        SyncFormatterCatalogPresentation();
        // The constructor's inputs become the baseline, so the first SettingsChanged reports them
        // as the previous values.
        _lastSavedAppSettings = appSettings;
        _lastSavedPostProcessingSettings = currentSettings;
        // Every ScheduleAutoSave restarts this 500 ms interval. A burst of edits, such as dragging
        // a slider, therefore produces a single event 500 ms after the last change.
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _autoSaveTimer.Tick += (_, _) =>
        {
            // Stopping first makes the tick fire once per burst rather than every 500 ms.
            _autoSaveTimer.Stop();
            FireSettingsChanged();
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only tracks which settings page is shown. It is not saved, so it schedules no autosave.
    /// </summary>
    public int SelectedSidebarIndex
    {
        get => _selectedSidebarIndex;
        set
        {
            if (_selectedSidebarIndex == value) return;
            _selectedSidebarIndex = value;
            OnPropertyChanged();
        }
    }

    public bool LaunchAtLogin
    {
        get => _launchAtLogin;
        set
        {
            // The equality guard stops a binding that writes back the same value from raising
            // PropertyChanged or restarting the save timer. The other setters follow the same
            // pattern.
            if (_launchAtLogin == value) return;
            _launchAtLogin = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public bool SoundEffectsEnabled
    {
        get => _soundEffectsEnabled;
        set
        {
            if (_soundEffectsEnabled == value) return;
            _soundEffectsEnabled = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public string SelectedDictationMode
    {
        get => _selectedDictationMode;
        set
        {
            if (_selectedDictationMode == value) return;
            _selectedDictationMode = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public string SelectedOverlayPosition
    {
        get => _selectedOverlayPosition;
        set
        {
            if (_selectedOverlayPosition == value) return;
            _selectedOverlayPosition = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// These strings are stored as they are and compared with ordinal equality, so saved values
    /// must match this spelling exactly.
    /// </summary>
    public string[] DictationModes { get; } = new[] { "PushToTalk", "Toggle", "AutoVad" };

    public string[] OverlayPositions { get; } = new[] { "Top", "Bottom" };

    public IReadOnlyList<ModelOption> ModelOptions { get; }

    public ObservableCollection<ModelCatalogItem> ModelCatalog { get; }

    public ObservableCollection<FormatterCatalogItem> FormatterCatalog { get; }

    public string SelectedModelId
    {
        get => _selectedModelId;
        set
        {
            // Ordinal comparison here, while registry lookups use OrdinalIgnoreCase. An id that
            // differs only in case counts as a change and schedules a save.
            if (_selectedModelId == value) return;
            _selectedModelId = value;
            OnPropertyChanged();
            // The display name and both streaming panels depend on the selected id, so they are
            // re-announced here, and install state is recomputed for the new model.
            OnPropertyChanged(nameof(SelectedModelDisplayName));
            OnPropertyChanged(nameof(ParakeetStreamingControlsVisibility));
            OnPropertyChanged(nameof(WhisperStreamingControlsVisibility));
            RefreshModelInstallationState();
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// Looks up the matching option case-insensitively and returns its label, for example "Name
    /// (ONNX)". An id with no option returns the fixed Parakeet label.
    /// </summary>
    public string SelectedModelDisplayName =>
        ModelOptions.FirstOrDefault(option => string.Equals(option.Id, _selectedModelId, StringComparison.OrdinalIgnoreCase))?.Label
        ?? "Parakeet TDT 0.6B";

    public string[] ModelLanguages { get; } = new[] { "English", "Auto" };

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (_selectedLanguage == value)
            {
                return;
            }

            _selectedLanguage = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public double SpeedAccuracyBias
    {
        get => _speedAccuracyBias;
        set
        {
            // The tolerance ignores floating-point jitter from a slider, so a tiny difference
            // neither raises a notification nor schedules a save.
            if (Math.Abs(_speedAccuracyBias - value) > 0.001)
            {
                _speedAccuracyBias = value;
                OnPropertyChanged();
                ScheduleAutoSave();
            }
        }
    }

    /// <summary>
    /// Display-only text supplied by the host. It is not part of any snapshot, so it does not
    /// autosave.
    /// </summary>
    public string ModelStatusText
    {
        get => _modelStatusText;
        set
        {
            if (_modelStatusText == value)
            {
                return;
            }

            _modelStatusText = value;
            OnPropertyChanged();
        }
    }

    public string HotkeyGesture
    {
        get => _hotkeyGesture;
        set
        {
            if (_hotkeyGesture == value)
            {
                return;
            }

            _hotkeyGesture = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public bool HotkeyToggleMode
    {
        get => _hotkeyToggleMode;
        set
        {
            if (_hotkeyToggleMode == value)
            {
                return;
            }

            _hotkeyToggleMode = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public double VadSensitivity
    {
        get => _vadSensitivity;
        set
        {
            if (Math.Abs(_vadSensitivity - value) > 0.0001)
            {
                _vadSensitivity = value;
                OnPropertyChanged();
                ScheduleAutoSave();
            }
        }
    }

    public int StreamingChunkMs
    {
        get => _streamingChunkMs;
        set
        {
            // Clamps before comparing. An out-of-range value that clamps to the current value is
            // treated as no change.
            var clamped = StreamingTuning.ClampChunkMs(value);
            if (_streamingChunkMs == clamped)
            {
                return;
            }

            _streamingChunkMs = clamped;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public int StreamingLeftContextMs
    {
        get => _streamingLeftContextMs;
        set
        {
            var clamped = StreamingTuning.ClampLeftContextMs(value);
            if (_streamingLeftContextMs == clamped)
            {
                return;
            }

            _streamingLeftContextMs = clamped;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public int StreamingRightContextMs
    {
        get => _streamingRightContextMs;
        set
        {
            var clamped = StreamingTuning.ClampRightContextMs(value);
            if (_streamingRightContextMs == clamped)
            {
                return;
            }

            _streamingRightContextMs = clamped;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// Set by RefreshModelInstallationState for the selected model. It is shown in the UI only and
    /// is not saved.
    /// </summary>
    public string SelectedModelInstallStatus
    {
        get => _selectedModelInstallStatus;
        set
        {
            if (_selectedModelInstallStatus == value)
            {
                return;
            }

            _selectedModelInstallStatus = value;
            OnPropertyChanged();
        }
    }

    public string ModelActionStatus
    {
        get => _modelActionStatus;
        set
        {
            if (_modelActionStatus == value)
            {
                return;
            }

            _modelActionStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// While an action runs, the catalog is re-synced so every row's download and delete flags are
    /// turned off. They are restored when this goes back to false.
    /// </summary>
    public bool IsModelActionInProgress
    {
        get => _isModelActionInProgress;
        set
        {
            if (_isModelActionInProgress == value)
            {
                return;
            }

            _isModelActionInProgress = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ModelActionProgressVisibility));
            OnPropertyChanged(nameof(CanDownloadSelectedModel));
            OnPropertyChanged(nameof(CanDeleteSelectedModel));
            SyncModelCatalogInstallStatus();
        }
    }

    public Visibility ModelActionProgressVisibility => IsModelActionInProgress ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The download button is enabled whenever no model action is in progress, whatever the install
    /// state.
    /// </summary>
    public bool CanDownloadSelectedModel => !IsModelActionInProgress;

    public bool CanDeleteSelectedModel => false;

    private bool IsSelectedModelInstalled { get; set; }

    public int WhisperUpdateIntervalMs
    {
        get => _whisperUpdateIntervalMs;
        set
        {
            var clamped = WhisperTuning.ClampUpdateIntervalMs(value);
            if (_whisperUpdateIntervalMs == clamped)
            {
                return;
            }

            _whisperUpdateIntervalMs = clamped;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// Exactly one of the two streaming panels is visible. The Whisper panel shows when the
    /// selected id maps to a WhisperNet option, and the Parakeet panel shows otherwise, including
    /// for an unknown id.
    /// </summary>
    public Visibility ParakeetStreamingControlsVisibility =>
        IsWhisperSelectedModel() ? Visibility.Collapsed : Visibility.Visible;

    public Visibility WhisperStreamingControlsVisibility =>
        IsWhisperSelectedModel() ? Visibility.Visible : Visibility.Collapsed;

    public bool DebugLoggingEnabled
    {
        get => _debugLoggingEnabled;
        set
        {
            if (_debugLoggingEnabled == value)
            {
                return;
            }

            _debugLoggingEnabled = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public IReadOnlyList<AudioInputDeviceOption> InputDevices { get; private set; }

    /// <summary>
    /// Lets the view show an empty-state message when no capture devices exist. In that case
    /// SelectedInputDeviceId is null.
    /// </summary>
    public bool HasInputDevices => InputDevices.Count > 0;

    public string? SelectedInputDeviceId
    {
        get => _selectedInputDeviceId;
        set
        {
            if (_selectedInputDeviceId == value)
            {
                return;
            }

            _selectedInputDeviceId = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
            {
                return;
            }

            _isEnabled = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public bool AiFormattingEnabled
    {
        get => _aiFormattingEnabled;
        set
        {
            if (_aiFormattingEnabled == value)
            {
                return;
            }

            _aiFormattingEnabled = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public bool VoiceCommandsEnabled
    {
        get => _voiceCommandsEnabled;
        set
        {
            if (_voiceCommandsEnabled == value)
            {
                return;
            }

            _voiceCommandsEnabled = value;
            OnPropertyChanged();
            ScheduleAutoSave();
        }
    }

    public TextFormattingMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            if (_selectedMode != value)
            {
                _selectedMode = value;
                OnPropertyChanged();
                ScheduleAutoSave();
            }
        }
    }

    public TextFormattingMode[] FormattingModes { get; }

    /// <summary>
    /// Null means no formatter model is active. A change re-marks which catalog row is active and
    /// recomputes each row's actions.
    /// </summary>
    public string? SelectedFormatterModelId
    {
        get => _selectedFormatterModelId;
        set
        {
            if (_selectedFormatterModelId == value)
            {
                return;
            }

            // This setter does not raise the derived button properties below.
            // RefreshFormatterVisibility re-raises them when needed.
            _selectedFormatterModelId = value;
            OnPropertyChanged();
            SyncFormatterCatalogPresentation();
            ScheduleAutoSave();
        }
    }

    public string FormatterModelStatus
    {
        get => _formatterModelStatus;
        set
        {
            if (_formatterModelStatus != value)
            {
                _formatterModelStatus = value;
                OnPropertyChanged();
            }
        }
    }

    public double FormatterDownloadPercent
    {
        get => _formatterDownloadPercent;
        set
        {
            if (Math.Abs(_formatterDownloadPercent - value) > 0.001)
            {
                _formatterDownloadPercent = value;
                OnPropertyChanged();
            }
        }
    }

    public string FormatterProgressText
    {
        get => _formatterProgressText;
        set
        {
            if (_formatterProgressText != value)
            {
                _formatterProgressText = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The five derived properties below depend on this flag, so each is re-announced. The catalog
    /// is re-synced because every row's actions are locked while a download runs.
    /// </summary>
    public bool FormatterDownloading
    {
        get => _formatterDownloading;
        set
        {
            if (_formatterDownloading != value)
            {
                _formatterDownloading = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanDownloadFormatterModel));
                OnPropertyChanged(nameof(FormatterDownloadButtonVisibility));
                OnPropertyChanged(nameof(FormatterCancelButtonVisibility));
                OnPropertyChanged(nameof(FormatterDeleteButtonVisibility));
                OnPropertyChanged(nameof(FormatterProgressVisibility));
                SyncFormatterCatalogPresentation();
            }
        }
    }

    /// <summary>
    /// The Download action is offered only when no formatter is selected and nothing is
    /// downloading. Delete shows in the opposite case, with a selection and no download. Cancel and
    /// progress show only while downloading. Example: selected id set and idle gives Delete
    /// visible, with Download, Cancel and progress collapsed.
    /// </summary>
    public bool CanDownloadFormatterModel => !FormatterDownloading && SelectedFormatterModelId is null;

    public Visibility FormatterDownloadButtonVisibility => SelectedFormatterModelId is null && !FormatterDownloading
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility FormatterCancelButtonVisibility => FormatterDownloading
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility FormatterDeleteButtonVisibility => SelectedFormatterModelId is not null && !FormatterDownloading
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility FormatterProgressVisibility => FormatterDownloading
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Re-raises every formatter button property and re-syncs the rows. Callers use it after
    /// changing SelectedFormatterModelId, whose setter does not announce these properties.
    /// </summary>
    public void RefreshFormatterVisibility()
    {
        OnPropertyChanged(nameof(CanDownloadFormatterModel));
        OnPropertyChanged(nameof(FormatterDownloadButtonVisibility));
        OnPropertyChanged(nameof(FormatterCancelButtonVisibility));
        OnPropertyChanged(nameof(FormatterDeleteButtonVisibility));
        OnPropertyChanged(nameof(FormatterProgressVisibility));
        SyncFormatterCatalogPresentation();
    }

    /// <summary>
    /// Calls isModelInstalled once per row id. Rows that are mid-download keep their progress
    /// status text, while the others get "Installed" or "Not installed".
    /// </summary>
    public void RefreshFormatterCatalogInstallStatus(Func<string, bool> isModelInstalled)
    {
        foreach (var item in FormatterCatalog)
        {
            var installed = isModelInstalled(item.Id);
            item.IsInstalled = installed;
            if (!item.IsDownloading)
            {
                item.StatusText = installed ? "Installed" : "Not installed";
            }
        }

        // If the selected formatter is not among the installed rows, the selection is cleared
        // through the field and announced by hand, and a save is scheduled. Example: "a" is
        // selected and the callback returns false for "a", so the selection becomes null and the
        // cleared value is saved.
        if (!string.IsNullOrWhiteSpace(_selectedFormatterModelId) &&
            !FormatterCatalog.Any(item => item.IsInstalled && string.Equals(item.Id, _selectedFormatterModelId, StringComparison.Ordinal)))
        {
            _selectedFormatterModelId = null;
            OnPropertyChanged(nameof(SelectedFormatterModelId));
            ScheduleAutoSave();
        }

        SyncFormatterCatalogPresentation();
    }

    /// <summary>
    /// Records the target id and marks only the matching row, compared ordinally, as downloading.
    /// Every other row's progress is reset, so at most one row shows a progress bar.
    /// </summary>
    public void BeginFormatterModelDownload(string modelId)
    {
        _activeFormatterDownloadModelId = modelId;
        foreach (var item in FormatterCatalog)
        {
            var isTarget = string.Equals(item.Id, modelId, StringComparison.Ordinal);
            item.IsDownloading = isTarget;
            if (isTarget)
            {
                item.DownloadProgressPercent = 0;
                item.DownloadProgressText = "Preparing download...";
                item.StatusText = "Downloading...";
            }
            else
            {
                item.DownloadProgressPercent = 0;
                item.DownloadProgressText = string.Empty;
            }
        }

        // Turning on FormatterDownloading locks every row's actions through the sync that its
        // setter triggers.
        FormatterDownloading = true;
        FormatterDownloadPercent = 0;
        FormatterProgressText = "Preparing download...";
        FormatterModelStatus = "Downloading...";
        SyncFormatterCatalogPresentation();
    }

    /// <summary>
    /// A call for an unknown id is ignored. The row is re-marked as downloading in case Begin was
    /// not called for it.
    /// </summary>
    public void UpdateFormatterModelDownloadProgress(string modelId, FormatterModelDownloadProgress progress)
    {
        var item = FormatterCatalog.FirstOrDefault(candidate => string.Equals(candidate.Id, modelId, StringComparison.Ordinal));
        if (item is null)
        {
            return;
        }

        item.IsDownloading = true;

        // With a known positive total, the percent is received times 100 over total, clamped to 0
        // to 100. Example: 52,428,800 of 209,715,200 bytes gives 25 and the text "file: 50 MB /
        // 200 MB".
        if (progress.TotalBytes is > 0)
        {
            var total = progress.TotalBytes.Value;
            item.DownloadProgressPercent = Math.Clamp(progress.BytesReceived * 100d / total, 0d, 100d);
            item.DownloadProgressText = $"{progress.FileName}: {FormatBytes(progress.BytesReceived)} / {FormatBytes(total)}";
            FormatterDownloadPercent = item.DownloadProgressPercent;
            FormatterProgressText = item.DownloadProgressText;
            return;
        }

        // Without a usable total, only the byte count is shown and the previous percent stays as
        // it was.
        item.DownloadProgressText = $"{progress.FileName}: {FormatBytes(progress.BytesReceived)}";
        FormatterProgressText = item.DownloadProgressText;
    }

    /// <summary>
    /// On success the row's bar goes to 100 and shows a completion text. On failure it resets to 0
    /// and empty. A blank statusMessage leaves both the row's and the overall status text
    /// unchanged.
    /// </summary>
    public void EndFormatterModelDownload(string modelId, bool success, string? statusMessage = null)
    {
        var item = FormatterCatalog.FirstOrDefault(candidate => string.Equals(candidate.Id, modelId, StringComparison.Ordinal));
        if (item is not null)
        {
            item.IsDownloading = false;
            item.DownloadProgressPercent = success ? 100 : 0;
            item.DownloadProgressText = success ? "Download complete." : string.Empty;
            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                item.StatusText = statusMessage;
            }
        }

        // The active id is cleared before FormatterDownloading becomes false, so the sync run by
        // that setter no longer treats any row as the download target.
        _activeFormatterDownloadModelId = null;
        FormatterDownloading = false;
        // On success the overall percent and progress text keep their last values. Only a failure
        // resets them.
        if (!success)
        {
            FormatterDownloadPercent = 0;
            FormatterProgressText = string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            FormatterModelStatus = statusMessage;
        }

        SyncFormatterCatalogPresentation();
    }

    public ObservableCollection<AppProfile> Profiles { get; }

    /// <summary>
    /// Compared by reference, so selecting a different profile object always switches, even when
    /// its contents are equal.
    /// </summary>
    public AppProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            if (!ReferenceEquals(_selectedProfile, value))
            {
                _selectedProfile = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelectedProfile));
            }
        }
    }

    public bool HasSelectedProfile => SelectedProfile is not null;

    public ObservableCollection<VocabularyCorrectionItem> WholeWordCorrections { get; } = new();

    public ObservableCollection<VocabularyCorrectionItem> SubstringCorrections { get; } = new();

    public ObservableCollection<string> AlwaysCapitalizeTerms { get; } = new();

    /// <summary>
    /// Goes through the setters, so each value that differs raises PropertyChanged and restarts the
    /// save timer. The baseline is replaced at the end, so the event that follows reports this
    /// snapshot as the previous one.
    /// </summary>
    public void ApplyAppSettings(AppSettingsSnapshot appSettings)
    {
        LaunchAtLogin = appSettings.General.LaunchAtLogin;
        SoundEffectsEnabled = appSettings.General.SoundEffectsEnabled;
        SelectedDictationMode = string.IsNullOrWhiteSpace(appSettings.General.DictationMode) ? "PushToTalk" : appSettings.General.DictationMode;
        SelectedOverlayPosition = string.IsNullOrWhiteSpace(appSettings.General.OverlayPosition) ? "Top" : appSettings.General.OverlayPosition;
        // Unlike the constructor, this path does not check the id against the registry. An unknown
        // id is kept and RefreshModelInstallationState reports it as "Unknown model.".
        SelectedModelId = string.IsNullOrWhiteSpace(appSettings.Model.SelectedModelId) ? "parakeet-tdt-0.6b" : appSettings.Model.SelectedModelId;
        SelectedLanguage = string.IsNullOrWhiteSpace(appSettings.Model.Language) ? "English" : appSettings.Model.Language;
        SpeedAccuracyBias = appSettings.Model.SpeedAccuracyBias;
        WhisperUpdateIntervalMs = appSettings.Model.WhisperUpdateIntervalMs;
        HotkeyGesture = string.IsNullOrWhiteSpace(appSettings.Hotkey.Gesture) ? "Shift+Caps" : appSettings.Hotkey.Gesture;
        HotkeyToggleMode = appSettings.Hotkey.ToggleMode;
        VadSensitivity = appSettings.Advanced.VadSensitivity;
        StreamingChunkMs = appSettings.Advanced.StreamingChunkMs;
        StreamingLeftContextMs = appSettings.Advanced.StreamingLeftContextMs;
        StreamingRightContextMs = appSettings.Advanced.StreamingRightContextMs;
        DebugLoggingEnabled = appSettings.Advanced.DebugLoggingEnabled;
        // Both preferred and fallback are the stored default. The result is therefore that id if a
        // current device matches it, otherwise the first device, or null when there are none.
        SelectedInputDeviceId = ResolveDefaultInputDeviceId(
            InputDevices,
            appSettings.Advanced.DefaultInputDeviceId,
            appSettings.Advanced.DefaultInputDeviceId);
        // The SelectedModelId setter only refreshes when the id changes, so this call also covers
        // an unchanged id whose files may have appeared or gone.
        RefreshModelInstallationState();
        _lastSavedAppSettings = appSettings;
    }

    public void ApplyPostProcessingSettings(PostProcessingSettings settings)
    {
        IsEnabled = settings.IsEnabled;
        AiFormattingEnabled = settings.AiFormattingEnabled;
        VoiceCommandsEnabled = settings.VoiceCommandsEnabled;
        SelectedMode = settings.SelectedMode;
        SelectedFormatterModelId = settings.SelectedFormatterModelId;
        // As in ApplyAppSettings, any setter that changed schedules a save, and that save reports
        // these settings as the previous ones.
        _lastSavedPostProcessingSettings = settings;
    }

    /// <summary>
    /// Replaces the device list and re-announces it and HasInputDevices. The selected device id is
    /// left as it is.
    /// </summary>
    public void RefreshInputDevices(IReadOnlyList<AudioInputDevice> devices)
    {
        InputDevices = devices
            .Select(device => new AudioInputDeviceOption(device.Id, device.FriendlyName))
            .ToArray();
        OnPropertyChanged(nameof(InputDevices));
        OnPropertyChanged(nameof(HasInputDevices));
    }

    public ModelRegistryEntry? ResolveSelectedModelEntry()
        => ResolveModelEntry(_selectedModelId);

    /// <summary>
    /// Any exception from the registry lookup is swallowed and turned into null, so callers treat
    /// an unknown or invalid id the same way.
    /// </summary>
    public ModelRegistryEntry? ResolveModelEntry(string modelId)
    {
        try
        {
            return ModelManager.ResolveRegistryEntry(modelId);
        }
        catch
        {
            return null;
        }
    }

    public void RefreshModelInstallationState()
    {
        var selectedEntry = ResolveSelectedModelEntry();
        // With no registry entry, the model is reported as not installed and only selection marks
        // are synced. Per-row install status is not recomputed on this path.
        if (selectedEntry is null)
        {
            IsSelectedModelInstalled = false;
            SelectedModelInstallStatus = "Unknown model.";
            OnPropertyChanged(nameof(CanDeleteSelectedModel));
            SyncModelCatalogSelection();
            return;
        }

        if (selectedEntry.EngineType == AsrEngineType.WhisperNet)
        {
            // For Whisper models, a null path result means not installed. Otherwise the status
            // names the resolved model file.
            var whisperPaths = ModelPathResolver.ResolveWhisper(selectedEntry.Id);
            IsSelectedModelInstalled = whisperPaths is not null;
            SelectedModelInstallStatus = whisperPaths is null
                ? "Not installed."
                : $"Installed: {Path.GetFileName(whisperPaths.ModelFilePath)}";
        }
        else
        {
            try
            {
                // The Parakeet check takes no id, so every non-Whisper entry shares the same
                // result. An exception from the resolver is the not-installed signal.
                var parakeetPaths = ModelPathResolver.ResolveParakeet();
                IsSelectedModelInstalled = true;
                // Shows "Installed: " followed by the encoder and decoder file names, which
                // Path.GetFileName strips of their directories.
                SelectedModelInstallStatus = $"Installed: {Path.GetFileName(parakeetPaths.EncoderPath)} + {Path.GetFileName(parakeetPaths.DecoderPath)}";
            }
            catch
            {
                IsSelectedModelInstalled = false;
                SelectedModelInstallStatus = "Not installed.";
            }
        }

        OnPropertyChanged(nameof(CanDeleteSelectedModel));
        SyncModelCatalogSelection();
        SyncModelCatalogInstallStatus();
    }

    /// <summary>
    /// Same pattern as the formatter version, but ids are compared case-insensitively. Only the
    /// matching row shows "Preparing download...", and the others are reset to zero progress.
    /// </summary>
    public void BeginModelDownload(string modelId)
    {
        foreach (var item in ModelCatalog)
        {
            var isTarget = string.Equals(item.Id, modelId, StringComparison.OrdinalIgnoreCase);
            item.IsDownloading = isTarget;
            if (isTarget)
            {
                item.DownloadProgressPercent = 0;
                item.DownloadProgressText = "Preparing download...";
            }
            else
            {
                item.DownloadProgressPercent = 0;
                item.DownloadProgressText = string.Empty;
            }
        }
    }

    /// <summary>
    /// Unknown ids are ignored. The percent uses the same arithmetic as the formatter version.
    /// Without a positive total, only the received byte count is shown and the previous percent is
    /// kept.
    /// </summary>
    public void UpdateModelDownloadProgress(string modelId, ModelDownloadProgress progress)
    {
        var item = ModelCatalog.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, modelId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        item.IsDownloading = true;
        if (progress.TotalBytes is > 0)
        {
            var total = progress.TotalBytes.Value;
            item.DownloadProgressPercent = Math.Clamp(progress.BytesReceived * 100d / total, 0, 100);
            item.DownloadProgressText = $"{FormatBytes(progress.BytesReceived)} / {FormatBytes(total)}";
            return;
        }

        item.DownloadProgressText = $"{FormatBytes(progress.BytesReceived)}";
    }

    /// <summary>
    /// A call for an unknown id is ignored. A successful download shows a full bar and a
    /// completion text, and schedules a save so the app can build the pipeline for the new model.
    /// A failed one clears both.
    /// </summary>
    public void EndModelDownload(string modelId, bool success)
    {
        // Case-insensitive match, consistent with the other ASR catalog lookups.
        var item = ModelCatalog.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, modelId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        item.IsDownloading = false;
        item.DownloadProgressPercent = success ? 100 : 0;
        item.DownloadProgressText = success ? "Download complete." : string.Empty;
        if (success)
        {
            ScheduleAutoSave();
        }
    }

    /// <summary>
    /// The profile editor binds straight to the selected profile's properties, so its edits
    /// schedule the save through here.
    /// </summary>
    public void OnSelectedProfileEdited() => ScheduleAutoSave();

    /// <summary>
    /// Adds the given profiles as they are, without cloning them as the constructor does, and moves
    /// the selection to the first one, or null for an empty list. It schedules no save.
    /// </summary>
    public void ReplaceProfiles(IEnumerable<AppProfile> profiles)
    {
        Profiles.Clear();
        foreach (var profile in profiles)
        {
            Profiles.Add(profile);
        }

        SelectedProfile = Profiles.FirstOrDefault();
    }

    /// <summary>
    /// Reads the backing fields, so the values are the clamped ones. ModelVariant stores the
    /// display label, and the advanced block is clamped again through
    /// StreamingTuning.ClampAdvanced. The schema version is fixed at 1.
    /// </summary>
    public AppSettingsSnapshot BuildAppSettings()
    {
        return new AppSettingsSnapshot(
            SchemaVersion: 1,
            General: new GeneralSettings(LaunchAtLogin, SoundEffectsEnabled, _selectedDictationMode, _selectedOverlayPosition),
            Model: new ModelSettings(
                ModelVariant: SelectedModelDisplayName,
                Language: _selectedLanguage,
                SpeedAccuracyBias: SpeedAccuracyBias,
                SelectedModelId: _selectedModelId,
                WhisperUpdateIntervalMs: _whisperUpdateIntervalMs),
            Hotkey: new HotkeySettings(HotkeyGesture, HotkeyToggleMode),
            Advanced: StreamingTuning.ClampAdvanced(
                new AdvancedSettings(
                    VadSensitivity: VadSensitivity,
                    StreamingChunkMs: _streamingChunkMs,
                    StreamingLeftContextMs: _streamingLeftContextMs,
                    StreamingRightContextMs: _streamingRightContextMs,
                    DebugLoggingEnabled: DebugLoggingEnabled,
                    DefaultInputDeviceId: _selectedInputDeviceId)));
    }

    public PostProcessingSettings BuildPostProcessingSettings()
    {
        return new PostProcessingSettings(
            _isEnabled,
            _aiFormattingEnabled,
            _voiceCommandsEnabled,
            _selectedMode,
            _selectedFormatterModelId);
    }

    /// <summary>
    /// Clones the input first, then refills the three editable collections sorted
    /// case-insensitively with blank entries dropped. It does not schedule a save, so loading a
    /// vocabulary does not count as an edit.
    /// </summary>
    public void SetCustomVocabularySnapshot(CustomVocabularySnapshot snapshot)
    {
        _customVocabularySnapshot = CloneCustomVocabularySnapshot(snapshot);
        ReplaceCorrections(WholeWordCorrections, _customVocabularySnapshot.Corrections);
        ReplaceCorrections(SubstringCorrections, _customVocabularySnapshot.SubstringCorrections);
        ReplaceAlwaysCapitalizeTerms(AlwaysCapitalizeTerms, _customVocabularySnapshot.AlwaysCapitalize);
    }

    /// <summary>
    /// Entries with a blank side after trimming are skipped. Keys are case-insensitive, so a later
    /// duplicate overwrites the earlier value but keeps the first key's casing. Example:
    /// ("teh","the") followed by ("TEH","The") gives one entry, "teh" → "The".
    /// </summary>
    public CustomVocabularySnapshot BuildCustomVocabularySnapshot()
    {
        var corrections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in WholeWordCorrections)
        {
            var wrong = item.Wrong.Trim();
            var right = item.Right.Trim();
            if (wrong.Length == 0 || right.Length == 0)
            {
                continue;
            }

            corrections[wrong] = right;
        }

        var substringCorrections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in SubstringCorrections)
        {
            var wrong = item.Wrong.Trim();
            var right = item.Right.Trim();
            if (wrong.Length == 0 || right.Length == 0)
            {
                continue;
            }

            substringCorrections[wrong] = right;
        }

        // Distinct keeps the first occurrence of each term ignoring case, in the collection's
        // current order.
        var alwaysCapitalize = AlwaysCapitalizeTerms
            .Select(term => term.Trim())
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new CustomVocabularySnapshot(corrections, alwaysCapitalize, substringCorrections);
    }

    /// <summary>
    /// These wrappers return true only when the collection actually changed, and only then is a
    /// save scheduled.
    /// </summary>
    public bool UpsertWholeWordCorrection(string wrong, string right)
        => UpsertCorrection(WholeWordCorrections, wrong, right);

    public bool UpsertSubstringCorrection(string wrong, string right)
        => UpsertCorrection(SubstringCorrections, wrong, right);

    public bool RemoveWholeWordCorrection(string wrong)
        => RemoveCorrection(WholeWordCorrections, wrong);

    public bool RemoveSubstringCorrection(string wrong)
        => RemoveCorrection(SubstringCorrections, wrong);

    /// <summary>
    /// An exact match, including case, is a no-op that returns false. A match that differs only in
    /// case is replaced. Example: "zeta" is present and "Zeta" is added, so "zeta" is removed and
    /// "Zeta" is inserted in sorted position.
    /// </summary>
    public bool AddAlwaysCapitalizeTerm(string term)
    {
        var trimmed = (term ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var existing = AlwaysCapitalizeTerms.FirstOrDefault(value =>
            string.Equals(value, trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            if (string.Equals(existing, trimmed, StringComparison.Ordinal))
            {
                return false;
            }

            AlwaysCapitalizeTerms.Remove(existing);
        }

        InsertAlwaysCapitalizeSorted(AlwaysCapitalizeTerms, trimmed);
        OnCustomVocabularyChanged();
        return true;
    }

    /// <summary>
    /// Removal matches ignoring case, so "ZETA" removes "zeta". Blank input or no match returns
    /// false without scheduling a save.
    /// </summary>
    public bool RemoveAlwaysCapitalizeTerm(string term)
    {
        var trimmed = (term ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var existing = AlwaysCapitalizeTerms.FirstOrDefault(value =>
            string.Equals(value, trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            return false;
        }

        AlwaysCapitalizeTerms.Remove(existing);
        OnCustomVocabularyChanged();
        return true;
    }

    /// <summary>
    /// A flat string map of the current settings for diagnostics. Numbers use invariant formatting,
    /// so bias 70.4 becomes "70" and VAD 0.5 becomes "0.50". Booleans appear as "True" or "False",
    /// and a null id becomes an empty string. Vocabulary and profiles are not included.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildDiagnosticsSettingsSnapshot()
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["launchAtLogin"] = _launchAtLogin.ToString(),
            ["soundEffectsEnabled"] = _soundEffectsEnabled.ToString(),
            ["dictationMode"] = _selectedDictationMode,
            ["overlayPosition"] = _selectedOverlayPosition,
            ["modelVariant"] = SelectedModelDisplayName,
            ["selectedModelId"] = _selectedModelId,
            ["language"] = _selectedLanguage,
            ["speedAccuracyBias"] = _speedAccuracyBias.ToString("F0", CultureInfo.InvariantCulture),
            ["hotkeyGesture"] = _hotkeyGesture,
            ["hotkeyToggleMode"] = _hotkeyToggleMode.ToString(),
            ["postProcessingEnabled"] = _isEnabled.ToString(),
            ["aiFormattingEnabled"] = _aiFormattingEnabled.ToString(),
            ["voiceCommandsEnabled"] = _voiceCommandsEnabled.ToString(),
            ["vadSensitivity"] = _vadSensitivity.ToString("F2", CultureInfo.InvariantCulture),
            ["streamingChunkMs"] = _streamingChunkMs.ToString(CultureInfo.InvariantCulture),
            ["streamingLeftContextMs"] = _streamingLeftContextMs.ToString(CultureInfo.InvariantCulture),
            ["streamingRightContextMs"] = _streamingRightContextMs.ToString(CultureInfo.InvariantCulture),
            ["whisperUpdateIntervalMs"] = _whisperUpdateIntervalMs.ToString(CultureInfo.InvariantCulture),
            ["debugLoggingEnabled"] = _debugLoggingEnabled.ToString(),
            ["selectedInputDeviceId"] = _selectedInputDeviceId ?? string.Empty,
            ["selectedFormatterModelId"] = _selectedFormatterModelId ?? string.Empty
        };
    }

    private void SyncFormatterCatalogPresentation()
    {
        // The first pass marks the active row. hasSelection then decides whether the second pass
        // may show the recommended badge.
        var hasSelection = false;
        foreach (var item in FormatterCatalog)
        {
            item.IsSelected = !string.IsNullOrWhiteSpace(_selectedFormatterModelId) &&
                string.Equals(item.Id, _selectedFormatterModelId, StringComparison.Ordinal);
            if (item.IsSelected)
            {
                hasSelection = true;
            }
        }

        var defaultModelId = FormatterModelManager.DefaultModelId;
        foreach (var item in FormatterCatalog)
        {
            // The default model is badged as recommended only while no formatter is selected.
            item.IsRecommended = !hasSelection && string.Equals(item.Id, defaultModelId, StringComparison.Ordinal);
            var isTargetDownloading = item.IsDownloading ||
                (FormatterDownloading && string.Equals(item.Id, _activeFormatterDownloadModelId, StringComparison.Ordinal));
            // While any formatter download runs, every row's select, download and delete actions
            // are turned off, not just the target's.
            if (FormatterDownloading)
            {
                item.CanSelect = false;
                item.CanDownload = false;
                item.CanDelete = false;
            }
            else if (isTargetDownloading)
            {
                item.CanSelect = false;
                item.CanDownload = false;
                item.CanDelete = false;
            }
            else
            {
                // When idle, an installed row can be deleted, and it can be selected unless it is
                // already active. A missing row can only be downloaded.
                item.CanSelect = item.IsInstalled && !item.IsSelected;
                item.CanDownload = !item.IsInstalled;
                item.CanDelete = item.IsInstalled;
            }

            // Status text for rows not downloading. Only texts this class produces itself are
            // overwritten with "Not installed", so a custom message passed to
            // EndFormatterModelDownload stays on a row that is not installed.
            if (!item.IsDownloading)
            {
                if (item.IsInstalled)
                {
                    item.StatusText = item.IsSelected ? "Installed (active)" : "Installed";
                }
                else if (string.IsNullOrWhiteSpace(item.StatusText) ||
                    string.Equals(item.StatusText, "Installed", StringComparison.Ordinal) ||
                    string.Equals(item.StatusText, "Installed (active)", StringComparison.Ordinal) ||
                    string.Equals(item.StatusText, "Downloading...", StringComparison.Ordinal))
                {
                    item.StatusText = "Not installed";
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the collection sorted by key, ignoring case, and drops pairs whose key or value is
    /// blank. Both sides are trimmed.
    /// </summary>
    private void ReplaceCorrections(ObservableCollection<VocabularyCorrectionItem> target, IReadOnlyDictionary<string, string> source)
    {
        target.Clear();
        foreach (var entry in source.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.Value))
            {
                continue;
            }

            target.Add(new VocabularyCorrectionItem(entry.Key.Trim(), entry.Value.Trim()));
        }
    }

    /// <summary>
    /// Blank terms are removed, the rest are trimmed, duplicates that differ only in case are
    /// collapsed to the first, and the result is sorted case-insensitively.
    /// </summary>
    private static void ReplaceAlwaysCapitalizeTerms(ObservableCollection<string> target, IReadOnlyCollection<string> source)
    {
        target.Clear();
        foreach (var term in source
                     .Where(value => !string.IsNullOrWhiteSpace(value))
                     .Select(value => value.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            target.Add(term);
        }
    }

    /// <summary>
    /// Both sides are trimmed and must be non-empty. An existing row with the same key, ignoring
    /// case, is replaced unless both sides already match exactly. Example: ("colour","color")
    /// exists and ("Colour","color") is upserted, so the row is replaced and true is returned.
    /// </summary>
    private bool UpsertCorrection(
        ObservableCollection<VocabularyCorrectionItem> corrections,
        string wrong,
        string right)
    {
        var trimmedWrong = (wrong ?? string.Empty).Trim();
        var trimmedRight = (right ?? string.Empty).Trim();
        if (trimmedWrong.Length == 0 || trimmedRight.Length == 0)
        {
            return false;
        }

        var index = FindCorrectionIndex(corrections, trimmedWrong);
        if (index >= 0)
        {
            var existing = corrections[index];
            if (string.Equals(existing.Wrong, trimmedWrong, StringComparison.Ordinal) &&
                string.Equals(existing.Right, trimmedRight, StringComparison.Ordinal))
            {
                return false;
            }

            corrections.RemoveAt(index);
        }

        // The edited row is re-inserted at its sorted position rather than left at the old index,
        // so the list stays ordered by key.
        InsertCorrectionSorted(corrections, new VocabularyCorrectionItem(trimmedWrong, trimmedRight));
        OnCustomVocabularyChanged();
        return true;
    }

    private bool RemoveCorrection(ObservableCollection<VocabularyCorrectionItem> corrections, string wrong)
    {
        var trimmed = (wrong ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var index = FindCorrectionIndex(corrections, trimmed);
        if (index < 0)
        {
            return false;
        }

        corrections.RemoveAt(index);
        OnCustomVocabularyChanged();
        return true;
    }

    /// <summary>
    /// Linear scan returning the first key that matches ignoring case, or -1 when none does.
    /// </summary>
    private static int FindCorrectionIndex(ObservableCollection<VocabularyCorrectionItem> corrections, string wrong)
    {
        for (var index = 0; index < corrections.Count; index++)
        {
            if (string.Equals(corrections[index].Wrong, wrong, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Walks forward to the first row whose key is not less than the new key. This keeps the list
    /// ordered when it is already sorted. Example: inserting "beta" into [alpha, gamma] puts it at
    /// index 1.
    /// </summary>
    private static void InsertCorrectionSorted(
        ObservableCollection<VocabularyCorrectionItem> corrections,
        VocabularyCorrectionItem item)
    {
        var index = 0;
        while (index < corrections.Count &&
               StringComparer.OrdinalIgnoreCase.Compare(corrections[index].Wrong, item.Wrong) < 0)
        {
            index++;
        }

        corrections.Insert(index, item);
    }

    /// <summary>
    /// Same ordered insert for plain terms, comparing ignoring case.
    /// </summary>
    private static void InsertAlwaysCapitalizeSorted(ObservableCollection<string> terms, string term)
    {
        var index = 0;
        while (index < terms.Count && StringComparer.OrdinalIgnoreCase.Compare(terms[index], term) < 0)
        {
            index++;
        }

        terms.Insert(index, term);
    }

    /// <summary>
    /// Every successful vocabulary edit refreshes the cached snapshot from the collections and
    /// restarts the save timer.
    /// </summary>
    private void OnCustomVocabularyChanged()
    {
        _customVocabularySnapshot = BuildCustomVocabularySnapshot();
        ScheduleAutoSave();
    }

    private void ScheduleAutoSave()
    {
        // Stop followed by Start restarts the 500 ms countdown, so only the last edit in a burst
        // leads to a tick.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    private void FireSettingsChanged()
    {
        var appSettings = BuildAppSettings();
        var postProcessingSettings = BuildPostProcessingSettings();
        // The vocabulary is built once and cloned separately for the cached field and for the
        // event. A handler that keeps the event's copy then shares no dictionaries with this
        // object.
        var vocabularySnapshot = BuildCustomVocabularySnapshot();
        _customVocabularySnapshot = CloneCustomVocabularySnapshot(vocabularySnapshot);

        SettingsChanged?.Invoke(new SettingsChangedEventArgs
        {
            AppSettings = appSettings,
            PostProcessingSettings = postProcessingSettings,
            VocabularySnapshot = CloneCustomVocabularySnapshot(vocabularySnapshot),
            Profiles = Profiles.Select(CloneAppProfile).ToArray(),
            PreviousAppSettings = _lastSavedAppSettings,
            PreviousPostProcessingSettings = _lastSavedPostProcessingSettings
        });

        // The baseline is replaced only after the handlers return. An exception thrown by a
        // handler therefore leaves the old baseline in place.
        _lastSavedAppSettings = appSettings;
        _lastSavedPostProcessingSettings = postProcessingSettings;
    }

    public sealed record AudioInputDeviceOption(
        string Id,
        string Label);

    public sealed record ModelOption(
        string Id,
        string Label,
        AsrEngineType EngineType);

    public sealed record VocabularyCorrectionItem(
        string Wrong,
        string Right);

    /// <summary>
    /// A notifying row for the ASR catalog. IsSelected also re-announces ActiveLabel and
    /// IsActiveVisible, and IsDownloading re-announces the progress visibility.
    /// </summary>
    public sealed class ModelCatalogItem : INotifyPropertyChanged
    {
        public string Id { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public AsrEngineType EngineType { get; init; }
        public string EngineBadge { get; init; } = string.Empty;
        public string SizeLabel { get; init; } = string.Empty;
        public bool HasNativePunctuation { get; init; }
        private bool _isInstalled;
        public string NativePunctuationLabel => HasNativePunctuation ? "Native punctuation" : string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInstalled)));
                }
            }
        }
        private bool _isSelected;
        private string _statusText = string.Empty;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveLabel)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActiveVisible)));
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
                }
            }
        }

        private bool _canDelete;
        public bool CanDelete
        {
            get => _canDelete;
            set
            {
                if (_canDelete != value)
                {
                    _canDelete = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDelete)));
                }
            }
        }

        /// <summary>
        /// Starts as true until SyncModelCatalogInstallStatus sets it from the install state.
        /// </summary>
        private bool _canDownload = true;
        public bool CanDownload
        {
            get => _canDownload;
            set
            {
                if (_canDownload != value)
                {
                    _canDownload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDownload)));
                }
            }
        }

        public string ActiveLabel => IsSelected ? "Active" : string.Empty;
        public Visibility IsActiveVisible => IsSelected ? Visibility.Visible : Visibility.Collapsed;
        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDownloading)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgressVisibility)));
                }
            }
        }

        private double _downloadProgressPercent;
        public double DownloadProgressPercent
        {
            get => _downloadProgressPercent;
            set
            {
                if (Math.Abs(_downloadProgressPercent - value) > 0.001)
                {
                    _downloadProgressPercent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgressPercent)));
                }
            }
        }

        private string _downloadProgressText = string.Empty;
        public string DownloadProgressText
        {
            get => _downloadProgressText;
            set
            {
                if (_downloadProgressText != value)
                {
                    _downloadProgressText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgressText)));
                }
            }
        }

        public Visibility DownloadProgressVisibility => IsDownloading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A notifying row for the formatter catalog. All Can* flags start as false, so no action is
    /// enabled until SyncFormatterCatalogPresentation runs.
    /// </summary>
    public sealed class FormatterCatalogItem : INotifyPropertyChanged
    {
        public string Id { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string SizeLabel { get; init; } = string.Empty;
        private bool _isInstalled;
        private bool _isSelected;
        private bool _isRecommended;
        private bool _isDownloading;
        private double _downloadProgressPercent;
        private string _downloadProgressText = string.Empty;
        private string _statusText = string.Empty;
        private bool _canSelect;
        private bool _canDownload;
        private bool _canDelete;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInstalled)));
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveVisibility)));
                }
            }
        }

        public bool IsRecommended
        {
            get => _isRecommended;
            set
            {
                if (_isRecommended != value)
                {
                    _isRecommended = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRecommended)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RecommendedVisibility)));
                }
            }
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDownloading)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgressVisibility)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadButtonVisibility)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CancelButtonVisibility)));
                }
            }
        }

        public double DownloadProgressPercent
        {
            get => _downloadProgressPercent;
            set
            {
                if (Math.Abs(_downloadProgressPercent - value) > 0.001)
                {
                    _downloadProgressPercent = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgressPercent)));
                }
            }
        }

        public string DownloadProgressText
        {
            get => _downloadProgressText;
            set
            {
                if (_downloadProgressText != value)
                {
                    _downloadProgressText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadProgressText)));
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
                }
            }
        }

        public bool CanSelect
        {
            get => _canSelect;
            set
            {
                if (_canSelect != value)
                {
                    _canSelect = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSelect)));
                }
            }
        }

        public bool CanDownload
        {
            get => _canDownload;
            set
            {
                if (_canDownload != value)
                {
                    _canDownload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDownload)));
                }
            }
        }

        public bool CanDelete
        {
            get => _canDelete;
            set
            {
                if (_canDelete != value)
                {
                    _canDelete = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDelete)));
                }
            }
        }

        public Visibility ActiveVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;
        public Visibility RecommendedVisibility => IsRecommended ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DownloadProgressVisibility => IsDownloading ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The Download and Cancel visibilities are complements of IsDownloading, so exactly one of
        /// the two buttons shows per row.
        /// </summary>
        public Visibility DownloadButtonVisibility => IsDownloading ? Visibility.Collapsed : Visibility.Visible;
        public Visibility CancelButtonVisibility => IsDownloading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Converts to mebibytes and rounds to whole numbers, labelled "MB". Example: 1,610,612,736
    /// bytes gives "1536 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const double mib = 1024d * 1024d;
        var mb = bytes / mib;
        return $"{mb:0} MB";
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the TB suffix is reached, then shows up to
    /// two decimals with trailing zeros dropped. Examples: 1,572,864 gives "1.5 MB", 1024 gives "1
    /// KB". Negative values stay in B.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var suffixIndex = 0;
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        return $"{value:0.##} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Makes new case-insensitive dictionaries and a cleaned term list. If the source holds two
    /// keys that differ only in case, the Dictionary copy constructor throws ArgumentException.
    /// </summary>
    private static CustomVocabularySnapshot CloneCustomVocabularySnapshot(CustomVocabularySnapshot snapshot)
    {
        return new CustomVocabularySnapshot(
            new Dictionary<string, string>(snapshot.Corrections, StringComparer.OrdinalIgnoreCase),
            snapshot.AlwaysCapitalize
                .Where(term => !string.IsNullOrWhiteSpace(term))
                .Select(term => term.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            new Dictionary<string, string>(snapshot.SubstringCorrections, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies every profile field and gives the copy new dictionaries and a new array for its
    /// vocabulary overrides. Override terms are copied as they are, without the trimming applied to
    /// the main vocabulary.
    /// </summary>
    private static AppProfile CloneAppProfile(AppProfile profile)
    {
        return new AppProfile
        {
            Id = profile.Id,
            AppProcessName = profile.AppProcessName,
            AppName = profile.AppName,
            FormattingMode = profile.FormattingMode,
            AutoInsert = profile.AutoInsert,
            CustomPrompt = profile.CustomPrompt,
            VocabularyOverrides = new CustomVocabularySnapshot(
                new Dictionary<string, string>(profile.VocabularyOverrides.Corrections, StringComparer.OrdinalIgnoreCase),
                profile.VocabularyOverrides.AlwaysCapitalize.ToArray(),
                new Dictionary<string, string>(profile.VocabularyOverrides.SubstringCorrections, StringComparer.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// True only when the selected id matches, ignoring case, an option whose engine is WhisperNet.
    /// </summary>
    private bool IsWhisperSelectedModel()
        => ModelOptions.Any(option =>
            string.Equals(option.Id, _selectedModelId, StringComparison.OrdinalIgnoreCase) &&
            option.EngineType == AsrEngineType.WhisperNet);

    /// <summary>
    /// Marks exactly the row whose id matches the selection, ignoring case. For an unknown id no
    /// row is marked.
    /// </summary>
    private void SyncModelCatalogSelection()
    {
        foreach (var item in ModelCatalog)
        {
            item.IsSelected = string.Equals(item.Id, _selectedModelId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Whisper rows are checked one at a time by id and can be deleted only when installed and not
    /// the selected model. Non-Whisper rows share the single Parakeet check and are given no
    /// download or delete action.
    /// </summary>
    private void SyncModelCatalogInstallStatus()
    {
        foreach (var item in ModelCatalog)
        {
            if (item.EngineType == AsrEngineType.WhisperNet)
            {
                var paths = ModelPathResolver.ResolveWhisper(item.Id);
                item.IsInstalled = paths is not null;
                item.StatusText = paths is null
                    ? "Not installed"
                    : $"Installed ({Path.GetFileName(paths.ModelFilePath)})";
                item.CanDownload = !item.IsInstalled;
                item.CanDelete = item.IsInstalled && !item.IsSelected;
                // A running model action turns off both actions on every row, whatever its install
                // state.
                if (IsModelActionInProgress)
                {
                    item.CanDownload = false;
                    item.CanDelete = false;
                }
                continue;
            }

            try
            {
                ModelPathResolver.ResolveParakeet();
                item.IsInstalled = true;
                item.StatusText = "Installed";
            }
            catch
            {
                item.IsInstalled = false;
                item.StatusText = "Not installed";
            }

            item.CanDownload = false;
            item.CanDelete = false;
            if (IsModelActionInProgress)
            {
                item.CanDownload = false;
                item.CanDelete = false;
            }
        }
    }

    /// <summary>
    /// Matches ids ignoring case but returns the id as passed in, so its casing may differ from the
    /// device's. Example: devices [A, B], preferred "c" and fallback "b" returns "b". An empty
    /// device list returns null before any check.
    /// </summary>
    private static string? ResolveDefaultInputDeviceId(
        IReadOnlyList<AudioInputDeviceOption> availableDevices,
        string? preferredId,
        string? fallbackId)
    {
        if (availableDevices.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(preferredId) &&
            availableDevices.Any(d => string.Equals(d.Id, preferredId, StringComparison.OrdinalIgnoreCase)))
        {
            return preferredId;
        }

        if (!string.IsNullOrWhiteSpace(fallbackId) &&
            availableDevices.Any(d => string.Equals(d.Id, fallbackId, StringComparison.OrdinalIgnoreCase)))
        {
            return fallbackId;
        }

        return availableDevices[0].Id;
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters can call this without
    /// arguments. Other places pass nameof for derived properties.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
