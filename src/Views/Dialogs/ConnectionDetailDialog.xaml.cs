/*
 * Displays a read-only summary of one connection record, binding the record as DataContext and
 * composing the title and summary lines from its fields.
 */
using System.Windows;
using System.Windows.Input;
using BastionFirewall.Models;

namespace BastionFirewall.Views.Dialogs;

public partial class ConnectionDetailDialog : Window
{
    public ConnectionDetailDialog(ConnectionRecord record)
    {
        InitializeComponent();
        DataContext = record;
        Title = "连接明细 - " + record.RemoteIp;
        RemoteIpText.Text = record.RemoteIp + "（" + record.IpFamilyText + "）";
        // The snapshot time uses a 24-hour format down to seconds.
        SummaryText.Text = "连接数 " + record.Count
            + "    协议 " + record.Protocol
            + "    本地端口 " + record.LocalPorts
            + "    进程 " + record.ProcessName
            + "    快照时间 " + record.LastRefresh.ToString("yyyy-MM-dd HH:mm:ss");
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
