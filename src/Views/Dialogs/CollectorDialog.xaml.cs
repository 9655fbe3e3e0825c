/*
 * Hosts the collector settings window and hands all state to CollectorDialogViewModel, which it
 * creates, binds as DataContext and disposes when the window closes. Save closes the window only
 * on a successful apply, and both async handlers report exceptions instead of letting them escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BastionFirewall.Helpers;
using BastionFirewall.Services;
using BastionFirewall.ViewModels;

namespace BastionFirewall.Views.Dialogs;

/// <summary>
/// HTTP 采集设置：用户把监听页面发给访客 -> 访客访问 -> 把本机 IP 自动加入白名单。
/// </summary>
public partial class CollectorDialog : Window
{
    private readonly CollectorDialogViewModel _viewModel;

    public CollectorDialog(AppServices services)
    {
        InitializeComponent();
        _viewModel = new CollectorDialogViewModel(services);
        DataContext = _viewModel;
        // Disposing on Closed detaches the view model from the collector's events.
        Closed += (_, _) => _viewModel.Dispose();
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _viewModel.ApplyAsync();
            // A failed validation or apply leaves the dialog open so the user can correct the
            // input.
            if (result.Success)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            AppEvents.ReportError("保存采集配置失败：" + ex.Message);
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.StopAsync();
        }
        catch (Exception ex)
        {
            AppEvents.ReportError("停止采集失败：" + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
