/*
 * Backs a history pane that searches stored transcriptions and shows details of one selected
 * entry. Each change to the search text restarts a 200 ms debounce timer, and when it fires,
 * RefreshEntries queries the store, rebuilds Entries and restores the selection by Id. Setting
 * SelectedEntry raises change notifications for every derived display property, because they all
 * read the same field. Delete and clear change the store first and then refresh the list. Export
 * writes only the entries currently listed, not the whole store.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using IceWhisper.Core.History;
using Microsoft.Win32;

namespace IceWhisper.UI;

public sealed class HistoryPaneViewModel : INotifyPropertyChanged
{
    private readonly TranscriptionHistoryStore _store;
    private readonly System.Windows.Threading.DispatcherTimer _searchDebounce;

    private string _searchText = string.Empty;
    private TranscriptionEntry? _selectedEntry;

    public ObservableCollection<TranscriptionEntry> Entries { get; } = new();

    public HistoryPaneViewModel(TranscriptionHistoryStore store)
    {
        _store = store;
        _searchDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopping on the first tick makes the timer fire once per burst of typing; without
            // it, RefreshEntries would run again every 200 ms.
            _searchDebounce.Stop();
            RefreshEntries();
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged();
            // Stop then Start restarts the interval, so typing "abc" quickly runs one search 200
            // ms after the "c", not three.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }
    }

    public TranscriptionEntry? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            // Value comparison, as TranscriptionEntry is a record: a freshly loaded entry with the
            // same fields counts as no change and raises nothing.
            if (_selectedEntry == value) return;
            _selectedEntry = value;
            OnPropertyChanged();
            // The derived properties have no backing fields, so each needs its own notification or
            // bindings keep showing the previous entry.
            OnPropertyChanged(nameof(HasSelectedEntry));
            OnPropertyChanged(nameof(SelectedEntryText));
            OnPropertyChanged(nameof(SelectedEntryTimestamp));
            OnPropertyChanged(nameof(SelectedEntryProcess));
            OnPropertyChanged(nameof(SelectedEntryLatency));
            OnPropertyChanged(nameof(SelectedEntryWordCount));
        }
    }

    public bool HasSelectedEntry => _selectedEntry is not null;

    public string SelectedEntryText => _selectedEntry?.Text ?? string.Empty;

    public string SelectedEntryTimestamp => _selectedEntry is null
        ? string.Empty
        : _selectedEntry.TimestampUtc.ToLocalTime().ToString("f");

    /// <summary>
    /// With no selection this still shows "unknown", unlike the other detail properties, which
    /// return an empty string.
    /// </summary>
    public string SelectedEntryProcess => _selectedEntry?.ProcessName ?? "unknown";

    public string SelectedEntryLatency => _selectedEntry is null
        ? string.Empty
        : $"{_selectedEntry.LatencyMs:F0} ms";

    public string SelectedEntryWordCount
    {
        get
        {
            if (_selectedEntry is null || string.IsNullOrWhiteSpace(_selectedEntry.Text))
                return string.Empty;
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // gaps, so "  hello   world " counts 2 words.
            var count = _selectedEntry.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            return $"{count} words";
        }
    }

    public void RefreshEntries()
    {
        // Results are capped at 500, so both the list and an export hold at most that many
        // entries.
        var entries = _store.Search(_searchText, maxResults: 500);
        var previouslySelected = _selectedEntry?.Id;

        Entries.Clear();
        foreach (var entry in entries)
            Entries.Add(entry);

        // Matching by Id keeps the same entry selected after a reload, even if the store returns a
        // new instance with changed fields.
        var reselected = previouslySelected is not null
            ? Entries.FirstOrDefault(e => e.Id == previouslySelected)
            : null;

        // If the old entry was deleted or filtered out, the first entry is selected instead, or
        // null when the list is empty.
        SelectedEntry = reselected ?? Entries.FirstOrDefault();
    }

    public void CopySelectedText()
    {
        if (_selectedEntry is null) return;
        System.Windows.Clipboard.SetText(_selectedEntry.Text);
    }

    public void DeleteSelected()
    {
        if (_selectedEntry is null) return;
        _store.Delete(_selectedEntry.Id);
        RefreshEntries();
    }

    public void Export()
    {
        if (Entries.Count == 0)
        {
            MessageBox.Show("No entries to export.", "History", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export Transcription History",
            FileName = $"icewhisper-history-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            AddExtension = true,
            DefaultExt = ".txt",
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null return without
        // writing.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;

        // A blank line separates each formatted entry from the next.
        var text = string.Join(Environment.NewLine + Environment.NewLine,
            Entries.Select(FormatEntry));
        File.WriteAllText(dialog.FileName, text, Encoding.UTF8);
    }

    public void ClearAll()
    {
        var result = MessageBox.Show(
            "Clear all transcription history entries?",
            "History",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        _store.Clear();
        RefreshEntries();
    }

    /// <summary>
    /// The timestamp uses the round-trip "O" format, not the local "f" format shown in the pane.
    /// </summary>
    private static string FormatEntry(TranscriptionEntry entry) =>
        $"[{entry.TimestampUtc:O}] ({entry.ProcessName ?? "unknown"}, {entry.LatencyMs:F0} ms){Environment.NewLine}{entry.Text}";

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
