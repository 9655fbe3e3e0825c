/*
 * Code-behind for the connections grid. On every selection change it copies the grid's
 * multi-selection into ConnectionsViewModel. A double-click opens the selected record in a detail
 * dialog through DialogService.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BastionFirewall.Models;
using BastionFirewall.ViewModels;

namespace BastionFirewall.Views;

public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        InitializeComponent();
    }

    private void ConnectionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ConnectionsViewModel viewModel)
        {
            return;
        }

        // A new list is built on each change, so the view model holds a snapshot and not the
        // grid's live SelectedItems collection.
        viewModel.SelectedItems = ConnectionsGrid.SelectedItems.Cast<ConnectionRecord>().ToList();
    }

    private void ConnectionsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // SelectedItem is the first selected row, so with several rows selected only that one
        // opens. A double-click with no selection does nothing.
        if (ConnectionsGrid.SelectedItem is not ConnectionRecord record)
        {
            return;
        }

        DialogService.ShowConnectionDetail(record);
    }
}
