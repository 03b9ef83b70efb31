/*
 * Settings section code-behind that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace IceWhisper.UI.Settings;

public partial class GeneralSettingsSection : UserControl
{
    public GeneralSettingsSection()
    {
        InitializeComponent();
    }
}
