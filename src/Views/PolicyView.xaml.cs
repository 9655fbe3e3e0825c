/*
 * Code-behind for the policy view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace BastionFirewall.Views;

public partial class PolicyView : UserControl
{
    public PolicyView()
    {
        InitializeComponent();
    }
}
