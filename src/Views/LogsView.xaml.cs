/*
 * Code-behind for the logs view that drives the block-log grid's context menu. A right-click
 * selects the row under the pointer. The menu enables its items only when that BlockRecord holds a
 * parseable IP. The items copy the IP or add it to the whitelist (list type 1) or blacklist (list
 * type 0). An add goes through the shared store, may cut existing connections for blacklisted IPv4
 * addresses, logs the operation and reports the outcome by toast. Each action reads the IP through
 * TryGetSelectedBlockIp.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.ViewModels;

namespace BastionFirewall.Views;

public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Selects the row under the pointer so the menu's actions target the right-clicked row and not
    /// an earlier selection. A click outside any row leaves the selection unchanged.
    /// </summary>
    private void BlockGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // OriginalSource is usually an element inside a cell, so the search climbs to the
            // enclosing row. A non-visual source makes GetParent throw, and the catch below
            // absorbs that.
            var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null)
            {
                return;
            }
            row.IsSelected = true;
            if (BlockGrid != null)
            {
                BlockGrid.SelectedItem = row.Item;
            }
        }
        catch
        {
        }
    }

    private void BlockGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        try
        {
            // All three items share one condition: a selected row whose Ip parses as an address.
            var has = TryGetSelectedBlockIp(out _);
            if (BlockWhitelistMenuItem != null) BlockWhitelistMenuItem.IsEnabled = has;
            if (BlockBlacklistMenuItem != null) BlockBlacklistMenuItem.IsEnabled = has;
            if (BlockCopyIpMenuItem != null) BlockCopyIpMenuItem.IsEnabled = has;
        }
        catch
        {
        }
    }

    private async void BlockAddToWhitelist_Click(object sender, RoutedEventArgs e)
    {
        await AddSelectedBlockIpAsync(1);
    }

    private async void BlockAddToBlacklist_Click(object sender, RoutedEventArgs e)
    {
        await AddSelectedBlockIpAsync(0);
    }

    /// <summary>
    /// An async void handler; every exception is caught inside so none escapes to the dispatcher.
    /// </summary>
    private async void BlockCopyIp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!TryGetSelectedBlockIp(out var ip))
            {
                ToastService.Warning("当前拦截日志没有可识别的 IP 地址。");
                return;
            }
            // If the clipboard write fails, the IP is shown in a prompt with a close caption so
            // the user can copy it by hand. The prompt's result is ignored.
            var ok = await ClipboardHelper.SetTextAsync(ip);
            if (!ok)
            {
                DialogService.Prompt("复制 IP", "自动复制到剪贴板失败，请手动复制以下 IP（Ctrl+C）：", ip, "", false, 96, "关闭");
                return;
            }
            ToastService.Success("IP 已复制：" + ip);
        }
        catch (Exception ex)
        {
            ToastService.Error("复制 IP 失败：" + ex.Message);
        }
    }

    /// <summary>
    /// listType 1 means whitelist. For captions any other value means blacklist, but disconnection
    /// only happens for 0.
    /// </summary>
    private async Task AddSelectedBlockIpAsync(uint listType)
    {
        try
        {
            if (!TryGetSelectedBlockIp(out var ip))
            {
                ToastService.Warning("当前拦截日志没有可识别的 IP 地址。");
                return;
            }

            // Without the shared services the click does nothing and shows no toast.
            var services = AppServices.Current;
            if (services == null)
            {
                return;
            }

            var target = listType == 1 ? "白名单" : "黑名单";
            // The result carries per-outcome counts (Added, Protected, Invalid) and a Describe()
            // text that goes into the operation log.
            var result = services.Store.AddIps(listType, new[] { ip });
            var disconnected = 0;
            var failed = 0;
            string? lastError = null;

            // Existing connections are cut only for blacklist additions, only for IPv4 addresses
            // and never for an address the store refused as protected. An IPv6 address is listed,
            // but its connections stay open.
            if (listType == 0 && result.Protected == 0 && IPAddress.TryParse(ip, out var ipAddr) && ipAddr.AddressFamily == AddressFamily.InterNetwork)
            {
                // The address is already stored at this point. A thrown disconnect error is
                // counted as one failure, so the addition is still logged and reported.
                try
                {
                    var disc = await services.Connections.DisconnectAsync(ip);
                    disconnected = disc.Disconnected;
                    failed = disc.Failed;
                    lastError = disc.Error;
                }
                catch (Exception ex)
                {
                    failed++;
                    lastError = ex.Message;
                }
            }

            // Logged for both lists. The disconnect counts are appended only for the blacklist and
            // read 0 / 0 when no disconnect was attempted.
            services.LogOperation("从拦截日志加入" + target, ip, result.Describe() + (listType == 0 ? $"；断开连接成功 {disconnected} 条 / 失败 {failed} 条" : string.Empty));

            // Outcomes are checked in the order Added, Protected, Invalid. For example, a
            // blacklist add that cut 3 connections with 1 failure toasts success with "3" and the
            // failure count plus lastError.
            if (result.Added > 0)
            {
                ToastService.Success($"已把 {ip} 加入{target}。" + (listType == 0
                    ? $"已断开 {disconnected} 条现有连接" + (failed > 0 ? $"（失败 {failed} 条" + (lastError != null ? "：" + lastError : "") + "）" : "") + "。"
                    : string.Empty));
                return;
            }

            if (result.Protected > 0)
            {
                ToastService.Warning($"禁止加入黑名单：{ip} 是本机 / 网关 / DNS / 回环地址（系统保护，永不拦截）。");
                return;
            }

            if (result.Invalid > 0)
            {
                ToastService.Warning("IP 地址无效：" + ip);
                return;
            }

            // Reached when nothing was added, protected or invalid, which is treated as already
            // listed. For the blacklist, re-adding an IPv4 address still cuts its existing
            // connections, so the count is shown.
            ToastService.Info($"{ip} 已在{target}中。" + (listType == 0 ? $"已断开 {disconnected} 条现有连接。" : string.Empty));
        }
        catch (Exception ex)
        {
            ToastService.Error("加入名单失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Trims and parses the row's Ip and returns the form IPAddress.ToString gives, for example
    /// "::0001" becomes "::1". It yields null and false when no row is selected, the Ip is blank or
    /// unparseable, or anything throws.
    /// </summary>
    private bool TryGetSelectedBlockIp(out string? ip)
    {
        ip = null;
        try
        {
            var record = BlockGrid?.SelectedItem as BlockRecord;
            if (record == null || string.IsNullOrWhiteSpace(record.Ip))
            {
                return false;
            }

            if (!IPAddress.TryParse(record.Ip.Trim(), out var addr))
            {
                return false;
            }
            ip = addr.ToString();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks up the visual tree starting with the element itself and returns the first match, or
    /// null when the root is passed or the child is null.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T typed)
            {
                return typed;
            }
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }
}
