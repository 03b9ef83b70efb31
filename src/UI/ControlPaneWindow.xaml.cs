/*
 * Hosts the history and settings panes in a window with its own minimize, maximize/restore and
 * close buttons, switching tabs through ControlPaneViewModel. Closing is cancelled and turned into
 * a hide, so the controller can reuse the same instance. At construction it picks an icon font
 * that contains every chrome glyph, and it keeps the maximize/restore glyph in step with the
 * window state.
 */
using System.Windows;
using System.Windows.Media;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.History;
using IceWhisper.Core.Observability;

namespace IceWhisper.UI;

public partial class ControlPaneWindow : Window
{
    /// <summary>
    /// Every code point the chrome buttons use. A candidate font is accepted only if it maps all of
    /// them.
    /// </summary>
    private static readonly int[] ChromeGlyphCodePoints =
    {
        0xE921, 0xE922, 0xE923, 0xE8BB
    };

    private readonly ControlPaneViewModel _viewModel;

    public ControlPaneWindow(ControlPaneViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        ApplyChromeIconFont();
        UpdateMaximizeRestoreGlyph();
    }

    public void InitializeHistory(TranscriptionHistoryStore historyStore)
    {
        HistoryPane.Initialize(historyStore);
    }

    public void InitializeSettings(
        SettingsViewModel settingsViewModel,
        IObservabilityService observability,
        ObservabilityStore observabilityStore,
        FormatterModelManager formatterModelManager)
    {
        SettingsPane.Initialize(settingsViewModel, observability, observabilityStore, formatterModelManager);
    }

    public void ShowTab(int tabIndex)
    {
        _viewModel.SelectedTabIndex = tabIndex;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Every close, from the close button or the system, is cancelled and becomes a hide, so
        // the window and its panes survive for reuse.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Runs after any state change, not only the button's, so the glyph always matches the actual
    /// state.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        UpdateMaximizeRestoreGlyph();
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ApplyChromeIconFont()
    {
        var fontFamily = ResolveChromeIconFontFamily();
        MinimizeGlyph.FontFamily = fontFamily;
        MaximizeRestoreGlyph.FontFamily = fontFamily;
        CloseGlyph.FontFamily = fontFamily;
    }

    private static FontFamily ResolveChromeIconFontFamily()
    {
        // Candidates are tried in order. TryGetGlyphTypeface fails when a font is unavailable, and
        // a font missing any single code point is skipped. If neither fits, Segoe UI is returned
        // without checking.
        foreach (var candidate in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
        {
            var family = new FontFamily(candidate);
            var typeface = new Typeface(
                fontFamily: family,
                style: FontStyles.Normal,
                weight: FontWeights.Normal,
                stretch: FontStretches.Normal);

            if (typeface.TryGetGlyphTypeface(out var glyphTypeface) &&
                ChromeGlyphCodePoints.All(codePoint => glyphTypeface.CharacterToGlyphMap.ContainsKey(codePoint)))
            {
                return family;
            }
        }

        return new FontFamily("Segoe UI");
    }

    private void UpdateMaximizeRestoreGlyph()
    {
        // Maximized shows one code point, and every other state, minimized included, shows the
        // other.
        MaximizeRestoreGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }
}

/// <summary>
/// Holds only the selected tab index and raises PropertyChanged when it actually changes.
/// </summary>
public sealed class ControlPaneViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private int _selectedTabIndex;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (_selectedTabIndex == value)
            {
                return;
            }

            _selectedTabIndex = value;
            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
