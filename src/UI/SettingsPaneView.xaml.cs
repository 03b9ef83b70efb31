using System.Windows.Controls;
using IceWhisper.Core.Configuration;
using IceWhisper.Core.Observability;

namespace IceWhisper.UI;

public partial class SettingsPaneView : UserControl
{
    public SettingsPaneView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The sections inherit the view model as their DataContext; the ones with code-behind get it
    /// (and the formatter model manager) through their own Initialize.
    /// </summary>
    public void Initialize(
        SettingsViewModel settingsViewModel,
        IObservabilityService observability,
        ObservabilityStore observabilityStore,
        FormatterModelManager formatterModelManager)
    {
        DataContext = settingsViewModel;
        HotkeySection.Initialize(settingsViewModel);
        ModelSection.Initialize(settingsViewModel, formatterModelManager);
        FormattingSection.Initialize(settingsViewModel, formatterModelManager);
        DiagnosticsSection.Initialize(observability, observabilityStore, settingsViewModel.BuildDiagnosticsSettingsSnapshot);
    }
}
