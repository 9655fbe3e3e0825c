/*
 * Code-behind for the IP list. On each selection change it replaces IpListViewModel.SelectedItems
 * with a new list of the selected IpRecord rows, and does nothing under any other DataContext.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BastionFirewall.Models;
using BastionFirewall.ViewModels;

namespace BastionFirewall.Views;

public partial class IpListView : UserControl
{
    public IpListView()
    {
        InitializeComponent();
    }

    private void IpGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not IpListViewModel viewModel)
        {
            return;
        }
        viewModel.SelectedItems = IpGrid.SelectedItems.Cast<IpRecord>().ToList();
    }
}
