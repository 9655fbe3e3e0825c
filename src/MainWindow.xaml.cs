using System.ComponentModel;
using System.Windows;
using BastionFirewall.Helpers;
using BastionFirewall.Services;
using BastionFirewall.ViewModels;

namespace BastionFirewall;

/// <summary>
/// 主窗口：显示 MainViewModel，并按托盘设置处理关闭、托盘图标与气泡提醒。
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppServices _services;
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private bool _exiting;

    public MainWindow(MainViewModel viewModel, AppServices services)
    {
        InitializeComponent();
        DataContext = viewModel;
        _services = services;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, (_, _) => ShowFromTray());
        menu.Items.Add("退出", null, (_, _) => ExitFromTray());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(AppPaths.ExePath) ?? System.Drawing.SystemIcons.Shield,
            Text = Title,
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _services.AutoBlacklistAdded += OnAutoBlacklistAdded;
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitFromTray()
    {
        _exiting = true;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// With CloseToTray the close button only hides the window; the tray's exit entry ends the program.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting && _services.Store.Settings.Tray.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _services.AutoBlacklistAdded -= OnAutoBlacklistAdded;
        _tray.Dispose();
        base.OnClosed(e);
    }

    private void OnAutoBlacklistAdded(string ip)
    {
        if (!_services.Store.Settings.Tray.TrayBalloonNotify) return;
        UiThread.Post(() => _tray.ShowBalloonTip(5000, "自动拉黑", "已自动拉黑 IP：" + ip, System.Windows.Forms.ToolTipIcon.Warning));
    }
}
