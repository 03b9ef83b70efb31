/*
 * Owns a single control pane window that is created on the first history or settings request and
 * reused afterwards, since closing it only hides it. Creation seeds a SettingsViewModel from the
 * settings, post-processing and vocabulary stores, the profile list, and the device and
 * model-status delegates. Each time the window becomes visible, history and settings are reloaded
 * from the same sources. Settings edits from the view model are relayed unchanged through
 * SettingsChanged.
 */
using IceWhisper.Core.Audio;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.History;
using IceWhisper.Core.Observability;
using IceWhisper.Core.PostProcessing;

namespace IceWhisper.UI;

public sealed class ControlPaneController
{
    private readonly TranscriptionHistoryStore _historyStore;
    private readonly AppSettingsStore _appSettingsStore;
    private readonly PostProcessingSettingsStore _postProcessingSettingsStore;
    private readonly CustomVocabularyStore _vocabularyStore;
    private readonly AppProfileManager _appProfileManager;
    private readonly FormatterModelManager _formatterModelManager;
    private readonly IObservabilityService _observability;
    private readonly ObservabilityStore _observabilityStore;
    /// <summary>
    /// The device list and model status are delegates, so each build and each refresh gets current
    /// values rather than ones fixed at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<AudioInputDevice>> _listInputDevices;
    private readonly Func<string> _buildModelStatusText;

    /// <summary>
    /// These stay null until the first ShowHistory or ShowSettings call and are never cleared
    /// afterwards.
    /// </summary>
    private ControlPaneWindow? _window;
    private ControlPaneViewModel? _viewModel;
    private SettingsViewModel? _settingsViewModel;

    public event Action<SettingsChangedEventArgs>? SettingsChanged;

    public ControlPaneController(
        TranscriptionHistoryStore historyStore,
        AppSettingsStore appSettingsStore,
        PostProcessingSettingsStore postProcessingSettingsStore,
        CustomVocabularyStore vocabularyStore,
        AppProfileManager appProfileManager,
        FormatterModelManager formatterModelManager,
        IObservabilityService observability,
        ObservabilityStore observabilityStore,
        Func<IReadOnlyList<AudioInputDevice>> listInputDevices,
        Func<string> buildModelStatusText)
    {
        _historyStore = historyStore;
        _appSettingsStore = appSettingsStore;
        _postProcessingSettingsStore = postProcessingSettingsStore;
        _vocabularyStore = vocabularyStore;
        _appProfileManager = appProfileManager;
        _formatterModelManager = formatterModelManager;
        _observability = observability;
        _observabilityStore = observabilityStore;
        _listInputDevices = listInputDevices;
        _buildModelStatusText = buildModelStatusText;
    }

    public void ShowHistory()
    {
        EnsureWindow();
        // Tab index 0 is history and 1 is settings. EnsureWindow guarantees the window exists,
        // hence the null-forgiving access.
        _window!.ShowTab(0);
        BringForward();
    }

    public void ShowSettings()
    {
        EnsureWindow();
        _window!.ShowTab(1);
        BringForward();
    }

    private void EnsureWindow()
    {
        if (_window is not null)
        {
            return;
        }

        _viewModel = new ControlPaneViewModel();

        var postProcessingSettings = _postProcessingSettingsStore.Load();
        var appSettings = _appSettingsStore.Load();
        _settingsViewModel = new SettingsViewModel(
            postProcessingSettings,
            _appProfileManager.AllProfiles(),
            _listInputDevices(),
            appSettings.Advanced.DefaultInputDeviceId,
            _buildModelStatusText(),
            appSettings,
            _vocabularyStore.Snapshot());
        _settingsViewModel.SettingsChanged += OnSettingsChanged;

        _window = new ControlPaneWindow(_viewModel);
        _window.InitializeHistory(_historyStore);
        _window.InitializeSettings(_settingsViewModel, _observability, _observabilityStore, _formatterModelManager);
        // IsVisibleChanged fires on both show and hide. Hides are ignored, while every show,
        // including the first one from BringForward, reloads history entries and settings so
        // changes made while hidden appear.
        _window.IsVisibleChanged += (_, args) =>
        {
            if (args.NewValue is bool visible && !visible)
            {
                return;
            }

            _window.HistoryPane.RefreshEntries();
            RefreshSettingsViewModel();
        };
    }

    private void RefreshSettingsViewModel()
    {
        if (_settingsViewModel is null)
        {
            return;
        }

        var postProcessingSettings = _postProcessingSettingsStore.Load();
        var appSettings = _appSettingsStore.Load();
        _settingsViewModel.ApplyAppSettings(appSettings);
        _settingsViewModel.ApplyPostProcessingSettings(postProcessingSettings);
        _settingsViewModel.RefreshInputDevices(_listInputDevices());
        _settingsViewModel.SetCustomVocabularySnapshot(_vocabularyStore.Snapshot());
        _settingsViewModel.ModelStatusText = _buildModelStatusText();
    }

    private void BringForward()
    {
        if (_window is null)
        {
            return;
        }

        // Show alone leaves a minimized window minimized, so the state is restored before Activate
        // brings it to the front.
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized)
        {
            _window.WindowState = System.Windows.WindowState.Normal;
        }

        _window.Activate();
    }

    private void OnSettingsChanged(SettingsChangedEventArgs args)
    {
        SettingsChanged?.Invoke(args);
    }
}
