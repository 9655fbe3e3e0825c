/*
 * Code-behind for the about window. It fills in the data directory from AppPaths.Root and the
 * version from UpdateService.CurrentVersion, closes on Escape or its close button, and lets the
 * header drag the window.
 */
using System.Windows;
using BastionFirewall.Services;

namespace BastionFirewall.Views.Dialogs;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        // If reading AppPaths.Root throws, a dash is shown so the window still opens.
        try
        {
            DataDirText.Text = AppPaths.Root;
        }
        catch
        {
            DataDirText.Text = "-";
        }

        VersionText.Text = UpdateService.CurrentVersion;

        // PreviewKeyDown tunnels from the window down, so Escape closes it even while a child
        // control has focus.
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
            }
        };
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
