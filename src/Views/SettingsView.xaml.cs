/*
 * Code-behind for the settings view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace BastionFirewall.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
