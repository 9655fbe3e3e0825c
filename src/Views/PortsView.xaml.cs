/*
 * Code-behind for the ports grid. On each selection change it replaces
 * PortsViewModel.SelectedItems with a new list of the selected PortRecord rows, and skips this
 * under any other DataContext.
 */
using System.Linq;
using System.Windows.Controls;
using BastionFirewall.Models;
using BastionFirewall.ViewModels;

namespace BastionFirewall.Views;

public partial class PortsView : UserControl
{
    public PortsView()
    {
        InitializeComponent();
    }

    private void PortsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not PortsViewModel viewModel)
        {
            return;
        }
        viewModel.SelectedItems = PortsGrid.SelectedItems.Cast<PortRecord>().ToList();
    }
}
