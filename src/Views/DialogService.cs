/*
 * Puts the app's modal interactions behind static methods: confirmations, notices, text prompts,
 * the collector, connection-detail and about windows, file pickers, and opening a folder in
 * Explorer. Each window is parented to Owner so it sits over the app's visible window. Methods
 * that return a value give false or null when the user cancels. The window-opening helpers and
 * OpenFolder catch exceptions and report them through AppEvents.ReportError instead of throwing.
 * No state is kept between calls.
 */
using BastionFirewall.Helpers;
using BastionFirewall.Views.Dialogs;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace BastionFirewall.Views;

public static class DialogService
{
    /// <summary>
    /// Prefers the main window when it is visible. Otherwise it falls back to the first open
    /// window, or null when there is none or no Application, which leaves the dialog unowned.
    /// </summary>
    private static Window? Owner =>
        Application.Current?.MainWindow is { IsVisible: true } ? Application.Current.MainWindow : Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0] : null;

    /// <summary>
    /// Returns true only when the dialog ends with a true DialogResult; any other close counts as
    /// cancel. If the caller keeps the default OK caption and sets danger, a stronger confirm
    /// caption replaces it. A custom okText is kept as given.
    /// </summary>
    public static bool Confirm(string title, string message, string okText = "确定", bool danger = false, string cancelText = "取消")
    {
        var dialog = new ConfirmDialog
        {
            Owner = Owner,
            DialogTitle = title,
            Message = message,
            OkText = okText == "确定" ? (danger ? "确认执行" : "确定") : okText,
            CancelText = cancelText,
            IsDanger = danger
        };
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Hides the cancel and close buttons and sets CanClose false, so the update button is the only
    /// visible way out. Nothing is returned, so the caller acts after the dialog closes.
    /// </summary>
    public static void ForceUpdateNotice(string title, string message)
    {
        var dialog = new ConfirmDialog
        {
            Owner = Owner,
            DialogTitle = title,
            Message = message,
            OkText = "立即更新",
            HideCancel = true,
            HideCloseButton = true,
            CanClose = false
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Single-button notice with no result; it blocks until dismissed.
    /// </summary>
    public static void Info(string title, string message)
    {
        var dialog = new ConfirmDialog
        {
            Owner = Owner,
            DialogTitle = title,
            Message = message,
            OkText = "确定",
            HideCancel = true
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns the edited text on OK and null on cancel, so callers can tell an empty answer from a
    /// cancellation. A null defaultValue starts the box empty.
    /// </summary>
    public static string? Prompt(
        string title,
        string message,
        string defaultValue = "",
        string placeholder = "",
        bool multiline = false,
        int minHeight = 96,
        string okText = "确定")
    {
        var dialog = new InputDialog
        {
            Owner = Owner,
            DialogTitle = title,
            Message = message,
            InputText = defaultValue ?? string.Empty,
            Placeholder = placeholder,
            IsMultiline = multiline,
            MinTextHeight = minHeight,
            OkText = okText
        };

        return dialog.ShowDialog() == true ? dialog.ResultText : null;
    }

    public static void ShowCollector()
    {
        try
        {
            var services = BastionFirewall.Services.AppServices.Current;
            // Without the shared services nothing opens and no error is reported.
            if (services == null)
            {
                return;
            }
            var dialog = new CollectorDialog(services)
            {
                Owner = Owner
            };
            dialog.ShowDialog();
        }
        catch (System.Exception ex)
        {
            AppEvents.ReportError("打开采集配置失败：" + ex.Message);
        }
    }

    public static void ShowConnectionDetail(BastionFirewall.Models.ConnectionRecord? record)
    {
        // A null record is ignored silently, with no dialog and no error.
        if (record == null)
        {
            return;
        }

        try
        {
            var dialog = new ConnectionDetailDialog(record)
            {
                Owner = Owner
            };
            dialog.ShowDialog();
        }
        catch (System.Exception ex)
        {
            AppEvents.ReportError("打开连接明细失败：" + ex.Message);
        }
    }

    public static void ShowAbout()
    {
        try
        {
            var dialog = new AboutDialog
            {
                Owner = Owner
            };
            dialog.ShowDialog();
        }
        catch (System.Exception ex)
        {
            AppEvents.ReportError("打开关于窗口失败：" + ex.Message);
        }
    }

    public static string? OpenFile(string title, string filter)
    {
        // CheckFileExists means the returned path named an existing file when it was picked.
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            CheckFileExists = true
        };

        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public static string? SaveFile(string title, string filter, string defaultName)
    {
        // OverwritePrompt asks before an existing file is chosen. Only the path is returned;
        // writing the file is the caller's job.
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultName,
            OverwritePrompt = true
        };

        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public static void OpenFolder(string path)
    {
        try
        {
            // A blank path is ignored without an error.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // A missing folder is created first, including any missing parents, so Explorer opens
            // an existing folder.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // The path is quoted so spaces inside it stay a single argument to Explorer.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{path}\"",
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            AppEvents.ReportError("打开目录失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Runs the modal Confirm synchronously on the calling thread and wraps its result in an
    /// already completed task. It offers no cancel caption.
    /// </summary>
    public static Task<bool> ConfirmAsync(string title, string message, string okText = "确定", bool danger = false)
        => Task.FromResult(Confirm(title, message, okText, danger));
}
