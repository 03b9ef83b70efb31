/*
 * A window with a close button that closes it. Escape hides it instead and marks the key handled,
 * so the base handling never sees it.
 */
using System.Windows;
using System.Windows.Input;

namespace IceWhisper;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Hide();
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }
}
