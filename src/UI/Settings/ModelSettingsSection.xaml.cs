/*
 * Handles the speech model list in settings: selecting, downloading and deleting catalog models
 * either from per-row buttons or from buttons that act on the current selection. Both kinds of
 * button feed into DownloadModelByIdAsync and DeleteModelById, which resolve the id through the
 * view model and act only on WhisperNet models, showing an information box for other engines.
 * Downloads and deletions work inside ModelPathResolver.LocalAppDataModelsDir, and most outcomes
 * end by refreshing the view model's install state.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using IceWhisper.Core.Configuration;

namespace IceWhisper.UI.Settings;

public partial class ModelSettingsSection : UserControl
{
    /// <summary>
    /// This control's own ModelManager instance, created with it, performs the Whisper downloads.
    /// </summary>
    private readonly ModelManager _modelManager = new();
    private SettingsViewModel? _viewModel;
    private FormatterModelManager? _formatterModelManager;

    public ModelSettingsSection()
    {
        InitializeComponent();
    }

    public void Initialize(SettingsViewModel viewModel, FormatterModelManager formatterModelManager)
    {
        _viewModel = viewModel;
        _formatterModelManager = formatterModelManager;
    }

    private void SelectModelRow_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null &&
            sender is FrameworkElement { DataContext: SettingsViewModel.ModelCatalogItem item })
        {
            _viewModel.SelectedModelId = item.Id;
        }
    }

    private async void DownloadModelRow_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null ||
            sender is not FrameworkElement { DataContext: SettingsViewModel.ModelCatalogItem item })
        {
            return;
        }

        // Download first selects the clicked row, so the downloaded model becomes the active one.
        _viewModel.SelectedModelId = item.Id;
        await DownloadModelByIdAsync(item.Id);
    }

    private void DeleteModelRow_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null &&
            sender is FrameworkElement { DataContext: SettingsViewModel.ModelCatalogItem item })
        {
            DeleteModelById(item.Id);
        }
    }

    /// <summary>
    /// Acts on whichever model is selected, like the row buttons but without changing the
    /// selection.
    /// </summary>
    private async void DownloadSelectedModel_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            await DownloadModelByIdAsync(_viewModel.SelectedModelId);
        }
    }

    private void DeleteSelectedModel_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            DeleteModelById(_viewModel.SelectedModelId);
        }
    }

    private void RefreshModelStatus_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.RefreshModelInstallationState();
    }

    private async System.Threading.Tasks.Task DownloadModelByIdAsync(string modelId)
    {
        if (_viewModel is null)
        {
            return;
        }

        var model = _viewModel.ResolveModelEntry(modelId);
        if (model is null)
        {
            return;
        }

        // Non-Whisper entries are refused with an information box, and the refresh keeps the row
        // state current.
        if (model.EngineType != AsrEngineType.WhisperNet)
        {
            MessageBox.Show(
                "Parakeet models are provisioned during onboarding/manual setup. Whisper models can be downloaded here.",
                "IceWhisper Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            _viewModel.RefreshModelInstallationState();
            return;
        }

        try
        {
            // The in-progress flag and per-model download state are set before the await and reset
            // in finally, whether the download succeeded or failed.
            _viewModel.IsModelActionInProgress = true;
            _viewModel.ModelActionStatus = $"Downloading {model.DisplayName}...";
            _viewModel.BeginModelDownload(model.Id);

            var progress = new System.Progress<ModelDownloadProgress>(entry =>
            {
                _viewModel.UpdateModelDownloadProgress(model.Id, entry);
            });

            // ConfigureAwait(true) resumes on the UI thread, so the view model and message boxes
            // below are touched from it.
            var modelPath = await _modelManager.DownloadWhisperModelAsync(
                model,
                ModelPathResolver.LocalAppDataModelsDir,
                progress).ConfigureAwait(true);

            // The status shows only the file name of the returned path.
            _viewModel.ModelActionStatus = $"Downloaded: {Path.GetFileName(modelPath)}";
            _viewModel.EndModelDownload(model.Id, success: true);
        }
        catch (Exception ex)
        {
            _viewModel.ModelActionStatus = $"Download failed: {ex.Message}";
            _viewModel.EndModelDownload(model.Id, success: false);
            MessageBox.Show(
                $"Model download failed.\n{ex.Message}",
                "IceWhisper Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _viewModel.IsModelActionInProgress = false;
            _viewModel.RefreshModelInstallationState();
        }
    }

    private void DeleteModelById(string modelId)
    {
        if (_viewModel is null)
        {
            return;
        }

        var model = _viewModel.ResolveModelEntry(modelId);
        if (model is null)
        {
            return;
        }

        if (model.EngineType != AsrEngineType.WhisperNet)
        {
            MessageBox.Show(
                "Parakeet model deletion is not supported from Settings.",
                "IceWhisper Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            _viewModel.RefreshModelInstallationState();
            return;
        }

        // The active model cannot be deleted; ids are compared ignoring case here.
        if (string.Equals(_viewModel.SelectedModelId, modelId, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                "You cannot delete the active model. Select another model first.",
                "IceWhisper Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            _viewModel.RefreshModelInstallationState();
            return;
        }

        // Each model lives in a folder named after its id under the local models directory; if
        // that folder is missing there is nothing to delete, so only the state is refreshed.
        var modelDir = Path.Combine(ModelPathResolver.LocalAppDataModelsDir, model.Id);
        if (!Directory.Exists(modelDir))
        {
            _viewModel.RefreshModelInstallationState();
            return;
        }

        // Declining leaves everything as it is and skips the refresh.
        var confirm = MessageBox.Show(
            $"Delete model '{model.DisplayName}'?",
            "IceWhisper Settings",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The whole folder is removed with all its contents.
            Directory.Delete(modelDir, recursive: true);
            _viewModel.ModelActionStatus = $"Deleted: {model.DisplayName}";
        }
        catch (Exception ex)
        {
            _viewModel.ModelActionStatus = $"Delete failed: {ex.Message}";
            MessageBox.Show(
                $"Unable to delete model.\n{ex.Message}",
                "IceWhisper Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Refresh runs after both success and failure so the list reflects what remains on
            // disk.
            _viewModel.RefreshModelInstallationState();
        }
    }
}
