/*
 * Handles the formatter part of settings: downloading, selecting and deleting formatter models
 * from a catalog list, plus editing whole-word corrections, substring corrections and
 * always-capitalize terms. Row buttons carry a catalog item as their DataContext; each handler
 * reads that item, calls FormatterModelManager for disk work, and pushes status text and install
 * flags into the shared SettingsViewModel. Initialize must run before the handlers do anything,
 * since they return early while the view model or manager is unset. At most one download's
 * cancellation source is held at a time, and the Cancel button targets whichever one is current.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IceWhisper.Core.Configuration;
using IceWhisper.Platform;

namespace IceWhisper.UI.Settings;

public partial class FormattingSettingsSection : UserControl
{
    private SettingsViewModel? _viewModel;
    private FormatterModelManager? _formatterModelManager;
    /// <summary>
    /// Token source of the download currently running, or null when none is; starting a new
    /// download cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _formatterDownloadCts;

    public FormattingSettingsSection()
    {
        InitializeComponent();
    }

    public void Initialize(SettingsViewModel viewModel, FormatterModelManager formatterModelManager)
    {
        _viewModel = viewModel;
        _formatterModelManager = formatterModelManager;
        InitializeFormatterModelStatus();
    }

    /// <summary>
    /// Marks which catalog entries are installed, then sets the status line from the saved
    /// selection: the entry's display name when the id is in AvailableModels, a generic message for
    /// an id not in that list, or a none-selected message for null.
    /// </summary>
    private void InitializeFormatterModelStatus()
    {
        if (_formatterModelManager is null || _viewModel is null)
        {
            return;
        }

        // IsModelAvailable is handed over as a delegate for the view model to call per catalog
        // entry.
        _viewModel.RefreshFormatterCatalogInstallStatus(_formatterModelManager.IsModelAvailable);

        var selectedModelId = _viewModel.SelectedFormatterModelId;
        if (selectedModelId is not null)
        {
            // Ordinal comparison, so the saved id must match the catalog id's case exactly.
            var selectedEntry = FormatterModelManager.AvailableModels.FirstOrDefault(m =>
                string.Equals(m.Id, selectedModelId, StringComparison.Ordinal));
            _viewModel.FormatterModelStatus = selectedEntry is not null
                ? $"Installed - {selectedEntry.DisplayName}"
                : "Formatter model selected.";
        }
        else
        {
            _viewModel.FormatterModelStatus = "No formatter model selected.";
        }
    }

    private void SelectFormatterModelRow_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || sender is not FrameworkElement { DataContext: SettingsViewModel.FormatterCatalogItem item })
        {
            return;
        }
        // Only installed rows can become the selected formatter; clicks on other rows are ignored.
        if (!item.IsInstalled)
        {
            return;
        }

        _viewModel.SelectedFormatterModelId = item.Id;
        _viewModel.FormatterModelStatus = $"Using {item.DisplayName}";
    }

    private async void DownloadFormatterModelRow_Click(object sender, RoutedEventArgs e)
    {
        if (_formatterModelManager is null ||
            _viewModel is null ||
            sender is not FrameworkElement { DataContext: SettingsViewModel.FormatterCatalogItem item })
        {
            return;
        }

        // A download already running is canceled and its source disposed before the new one
        // starts, so clicking another row's download stops the earlier one.
        _formatterDownloadCts?.Cancel();
        _formatterDownloadCts?.Dispose();
        // downloadCts keeps this call's own source so the finally block can tell whether a later
        // click replaced the field.
        var downloadCts = _formatterDownloadCts = new CancellationTokenSource();
        var cancellationToken = _formatterDownloadCts.Token;

        _viewModel.BeginFormatterModelDownload(item.Id);

        try
        {
            // Progress<T> raises its callback on the context it was created on, here the UI
            // thread, so the view model is updated directly.
            var progress = new System.Progress<FormatterModelDownloadProgress>(entry =>
            {
                _viewModel.UpdateFormatterModelDownloadProgress(item.Id, entry);
            });

            await _formatterModelManager.DownloadModelAsync(item.Id, progress, cancellationToken);

            // On success the new model becomes the selected formatter and AI formatting is
            // switched on.
            _viewModel.EndFormatterModelDownload(item.Id, success: true, statusMessage: "Installed");
            _viewModel.SelectedFormatterModelId = item.Id;
            _viewModel.AiFormattingEnabled = true;
            _viewModel.FormatterModelStatus = $"Installed - {item.DisplayName}";
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the row's download state but leaves the status line unchanged,
            // unlike a failure, which also writes the exception message.
            _viewModel.EndFormatterModelDownload(item.Id, success: false, statusMessage: "Download canceled.");
        }
        catch (Exception ex)
        {
            _viewModel.EndFormatterModelDownload(item.Id, success: false, statusMessage: "Download failed.");
            _viewModel.FormatterModelStatus = $"Download failed: {ex.Message}";
        }
        finally
        {
            // Install flags are refreshed on every outcome, so the list matches the disk whether
            // the download succeeded, failed or was canceled.
            _viewModel.RefreshFormatterCatalogInstallStatus(_formatterModelManager.IsModelAvailable);
            // Only this download's own token source is released; if another download replaced it
            // meanwhile, the newer one stays so its Cancel still works.
            if (_formatterDownloadCts == downloadCts)
            {
                downloadCts.Dispose();
                _formatterDownloadCts = null;
            }
        }
    }

    /// <summary>
    /// Cancels the download whose source is current, if any; with none running this does nothing.
    /// </summary>
    private void CancelFormatterDownload_Click(object sender, RoutedEventArgs e)
    {
        _formatterDownloadCts?.Cancel();
    }

    /// <summary>
    /// Deletes an installed formatter only after a Yes answer; if DeleteModel throws, an error box
    /// is shown and selection and status stay as they were.
    /// </summary>
    private void DeleteFormatterModelRow_Click(object sender, RoutedEventArgs e)
    {
        if (_formatterModelManager is null ||
            _viewModel is null ||
            sender is not FrameworkElement { DataContext: SettingsViewModel.FormatterCatalogItem item })
        {
            return;
        }
        if (!item.IsInstalled)
        {
            return;
        }

        var confirm = MessageBox.Show(
            "Delete the AI formatter model? You can re-download it later.",
            "IceWhisper Settings",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _formatterModelManager.DeleteModel(item.Id);
            // If the deleted model was the selected one, the selection is cleared and AI
            // formatting turned off so nothing points at the removed model.
            if (string.Equals(_viewModel.SelectedFormatterModelId, item.Id, StringComparison.Ordinal))
            {
                _viewModel.SelectedFormatterModelId = null;
                _viewModel.AiFormattingEnabled = false;
            }

            _viewModel.FormatterModelStatus = $"Deleted {item.DisplayName}";
            _viewModel.RefreshFormatterCatalogInstallStatus(_formatterModelManager.IsModelAvailable);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to delete formatter model.\n{ex.Message}",
                "IceWhisper Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both fields are trimmed and must be non-empty; the boxes are cleared only when the upsert
    /// returns true, so a rejected entry stays for editing.
    /// </summary>
    private void AddWholeWordCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var from = WholeWordFromTextBox.Text.Trim();
        var to = WholeWordToTextBox.Text.Trim();
        if (from.Length == 0 || to.Length == 0)
        {
            ShowVocabularyValidationError("Enter both a 'from' and 'to' value.");
            return;
        }

        if (_viewModel.UpsertWholeWordCorrection(from, to))
        {
            WholeWordFromTextBox.Clear();
            WholeWordToTextBox.Clear();
        }
    }

    private void RemoveWholeWordCorrection_Click(object sender, RoutedEventArgs e)
    {
        // The Remove button carries the entry's 'from' key in CommandParameter; senders without a
        // string parameter are ignored.
        if (_viewModel is null || sender is not Button { CommandParameter: string from })
        {
            return;
        }

        _viewModel.RemoveWholeWordCorrection(from);
    }

    /// <summary>
    /// Same flow as the whole-word add, but stored through UpsertSubstringCorrection.
    /// </summary>
    private void AddSubstringCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var from = SubstringFromTextBox.Text.Trim();
        var to = SubstringToTextBox.Text.Trim();
        if (from.Length == 0 || to.Length == 0)
        {
            ShowVocabularyValidationError("Enter both a 'from' and 'to' value.");
            return;
        }

        if (_viewModel.UpsertSubstringCorrection(from, to))
        {
            SubstringFromTextBox.Clear();
            SubstringToTextBox.Clear();
        }
    }

    private void RemoveSubstringCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || sender is not Button { CommandParameter: string from })
        {
            return;
        }

        _viewModel.RemoveSubstringCorrection(from);
    }

    /// <summary>
    /// Takes a single trimmed term; the box is cleared only when AddAlwaysCapitalizeTerm returns
    /// true.
    /// </summary>
    private void AddAlwaysCapitalizeTerm_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var term = AlwaysCapitalizeTextBox.Text.Trim();
        if (term.Length == 0)
        {
            ShowVocabularyValidationError("Enter a term to always capitalize.");
            return;
        }

        if (_viewModel.AddAlwaysCapitalizeTerm(term))
        {
            AlwaysCapitalizeTextBox.Clear();
        }
    }

    private void RemoveAlwaysCapitalizeTerm_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || sender is not Button { CommandParameter: string term })
        {
            return;
        }

        _viewModel.RemoveAlwaysCapitalizeTerm(term);
    }

    /// <summary>
    /// Runs when a binding in the profile editor pushes a value back to its source, letting the
    /// view model react to the edit.
    /// </summary>
    private void SelectedProfile_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        _viewModel?.OnSelectedProfileEdited();
    }

    private static void ShowVocabularyValidationError(string message)
    {
        MessageBox.Show(message, "IceWhisper Settings", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
