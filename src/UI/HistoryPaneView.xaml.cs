using System.Windows;
using System.Windows.Controls;
using IceWhisper.Core.History;

namespace IceWhisper.UI;

public partial class HistoryPaneView : UserControl
{
    /// <summary>
    /// Null until Initialize runs; until then the handlers and RefreshEntries do nothing.
    /// </summary>
    private HistoryPaneViewModel? _viewModel;

    public HistoryPaneView()
    {
        InitializeComponent();
    }

    public void Initialize(TranscriptionHistoryStore historyStore)
    {
        _viewModel = new HistoryPaneViewModel(historyStore);
        // The XAML bindings resolve against this view model.
        DataContext = _viewModel;
    }

    public void RefreshEntries() => _viewModel?.RefreshEntries();

    private void Copy_Click(object sender, RoutedEventArgs e) => _viewModel?.CopySelectedText();

    private void Delete_Click(object sender, RoutedEventArgs e) => _viewModel?.DeleteSelected();

    private void Export_Click(object sender, RoutedEventArgs e) => _viewModel?.Export();

    private void ClearAll_Click(object sender, RoutedEventArgs e) => _viewModel?.ClearAll();
}
