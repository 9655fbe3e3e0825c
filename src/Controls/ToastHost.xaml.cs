/*
 * Code-behind that only loads the control's markup.
 */
using System.Windows.Controls;
using BastionFirewall.Helpers;

namespace BastionFirewall.Controls;

public partial class ToastHost : UserControl
{
    public ToastHost()
    {
        InitializeComponent();
    }
}
