using System.Windows;
using IceWhisper.Core.Audio;
using IceWhisper.Core.Configuration;
using IceWhisper.Platform;
using Serilog;

namespace IceWhisper.UI;

/// <summary>
/// First-run setup in three steps: the selected speech model is present and valid (downloaded here
/// if not), an active microphone exists, and the user has read how text reaches other apps. Each
/// step is recorded through OnboardingStateService; Finish is enabled only when all three are done
/// and closes the dialog with true, while closing it any other way gives false.
/// </summary>
public partial class OnboardingWindow : Window
{
    private readonly ModelBootstrapService _bootstrap;
    private readonly OnboardingStateService _onboardingState;
    private readonly ILogger _logger;
    private readonly ModelRegistryEntry _selectedModel;
    private CancellationTokenSource? _downloadCts;
    private bool _modelsValid;
    private bool _microphoneFound;

    public OnboardingWindow(ModelBootstrapService bootstrap, OnboardingStateService onboardingState, ILogger logger)
    {
        InitializeComponent();
        _bootstrap = bootstrap;
        _onboardingState = onboardingState;
        _logger = logger;
        _selectedModel = ResolveSelectedModel();
        Loaded += (_, _) =>
        {
            ValidateModels();
            CheckMicrophone();
            UpdateGuidanceStatus();
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // A download still running when the window closes is abandoned; a partial Parakeet file is
        // resumed by the next download, a Whisper download starts over.
        _downloadCts?.Cancel();
        base.OnClosed(e);
    }

    /// <summary>
    /// The model the app will load: the saved choice, or the default Parakeet model when the saved
    /// id is blank or no longer in the registry, as App.OnStartup decides.
    /// </summary>
    private static ModelRegistryEntry ResolveSelectedModel()
    {
        var settings = new AppSettingsStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IceWhisper",
            "Settings",
            "app-settings.json")).Load();
        try
        {
            if (!string.IsNullOrWhiteSpace(settings.Model.SelectedModelId))
            {
                return ModelManager.ResolveRegistryEntry(settings.Model.SelectedModelId);
            }
        }
        catch
        {
            // Falls through to the default model.
        }

        return ModelManager.ResolveRegistryEntry(ModelManager.DefaultParakeetModelId);
    }

    private bool IsWhisperModel => _selectedModel.EngineType == AsrEngineType.WhisperNet;

    private void ValidateModels()
    {
        string? error;
        _modelsValid = IsWhisperModel
            ? _bootstrap.TryValidateWhisperModel(_selectedModel.Id, out _, out error)
            : _bootstrap.TryResolveAndValidate(out _, out error);

        if (_modelsValid)
        {
            _onboardingState.MarkStepCompleted(OnboardingStep.ModelsReady);
            ModelsStatusText.Text = $"{_selectedModel.DisplayName} is installed and verified.";
        }
        else
        {
            _logger.Information("Onboarding: model {ModelId} not ready: {Error}", _selectedModel.Id, error);
            var sizeMb = _selectedModel.SizeBytes / (1024 * 1024);
            ModelsStatusText.Text =
                $"{_selectedModel.DisplayName} is not installed yet ({error}). Download it (about {sizeMb} MB) to continue.";
        }

        DownloadModelsButton.IsEnabled = !_modelsValid && _downloadCts is null;
        CheckModelsButton.IsEnabled = _downloadCts is null;
        UpdateFinishButton();
    }

    private void CheckModels_Click(object sender, RoutedEventArgs e)
    {
        ValidateModels();
    }

    private async void DownloadModels_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadCts is not null)
        {
            return;
        }

        _downloadCts = new CancellationTokenSource();
        var cancellationToken = _downloadCts.Token;
        SetDownloadInProgress(true);
        ModelsStatusText.Text = $"Downloading {_selectedModel.DisplayName}...";
        // Created on the UI thread, so each report is posted back to it.
        var progress = new Progress<ModelDownloadProgress>(ReportDownloadProgress);
        string? failure = null;

        try
        {
            if (IsWhisperModel)
            {
                await _bootstrap.DownloadWhisperModelAsync(_selectedModel.Id, progress, cancellationToken);
            }
            else
            {
                await _bootstrap.DownloadParakeetModelsAsync(progress, cancellationToken);
            }

            _logger.Information("Onboarding: model {ModelId} downloaded.", _selectedModel.Id);
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Onboarding: model download cancelled.");
            failure = "Download cancelled. Start it again to resume.";
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Onboarding: model download failed.");
            failure = $"Download failed: {ex.Message}";
        }
        finally
        {
            _downloadCts.Dispose();
            _downloadCts = null;
            SetDownloadInProgress(false);
        }

        ValidateModels();
        if (failure is not null && !_modelsValid)
        {
            ModelsStatusText.Text = failure;
        }
    }

    private void CancelDownload_Click(object sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
        CancelDownloadButton.IsEnabled = false;
    }

    private void SetDownloadInProgress(bool inProgress)
    {
        DownloadModelsButton.IsEnabled = !inProgress;
        CheckModelsButton.IsEnabled = !inProgress;
        CancelDownloadButton.IsEnabled = inProgress;
        DownloadProgressBar.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgressText.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgressBar.Value = 0;
        DownloadProgressBar.IsIndeterminate = inProgress;
        DownloadProgressText.Text = "";
    }

    /// <summary>
    /// Shows the current file's share; without a known total the bar runs indeterminate.
    /// </summary>
    private void ReportDownloadProgress(ModelDownloadProgress progress)
    {
        var receivedMb = progress.BytesReceived / (1024.0 * 1024.0);
        if (progress.TotalBytes is long totalBytes && totalBytes > 0)
        {
            DownloadProgressBar.IsIndeterminate = false;
            DownloadProgressBar.Value = Math.Min(100.0, progress.BytesReceived * 100.0 / totalBytes);
            DownloadProgressText.Text =
                $"{progress.FileName}: {receivedMb:F1} of {totalBytes / (1024.0 * 1024.0):F1} MB";
        }
        else
        {
            DownloadProgressBar.IsIndeterminate = true;
            DownloadProgressText.Text = $"{progress.FileName}: {receivedMb:F1} MB";
        }
    }

    private void CheckMicrophone()
    {
        IReadOnlyList<AudioInputDevice> devices;
        try
        {
            devices = AudioCaptureService.ListInputDevices();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Onboarding: unable to enumerate input devices.");
            devices = Array.Empty<AudioInputDevice>();
        }

        _microphoneFound = devices.Count > 0;
        if (_microphoneFound)
        {
            _onboardingState.MarkStepCompleted(OnboardingStep.MicrophoneReady);
            MicrophoneStatusText.Text = $"Found: {string.Join(", ", devices.Select(device => device.FriendlyName))}";
        }
        else
        {
            MicrophoneStatusText.Text = "No active microphone found. Connect or enable one, then check again.";
        }

        UpdateFinishButton();
    }

    private void CheckMicrophone_Click(object sender, RoutedEventArgs e)
    {
        CheckMicrophone();
    }

    private void AcknowledgeGuidance_Click(object sender, RoutedEventArgs e)
    {
        _onboardingState.MarkStepCompleted(OnboardingStep.InjectionGuidanceAcknowledged);
        UpdateGuidanceStatus();
    }

    private void UpdateGuidanceStatus()
    {
        var acknowledged = _onboardingState.IsStepCompleted(OnboardingStep.InjectionGuidanceAcknowledged);
        AcknowledgeGuidanceButton.IsEnabled = !acknowledged;
        GuidanceStatusText.Text = acknowledged ? "Acknowledged." : "";
        UpdateFinishButton();
    }

    /// <summary>
    /// Models and microphone count only when checked in this session; the saved flags alone are not
    /// enough, because a model or device may have gone since they were set.
    /// </summary>
    private bool AreAllStepsDone() => _modelsValid && _microphoneFound && _onboardingState.IsCompleted();

    private void UpdateFinishButton()
    {
        FinishButton.IsEnabled = AreAllStepsDone();
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (AreAllStepsDone())
        {
            DialogResult = true;
        }
    }
}
