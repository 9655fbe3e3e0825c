using System.Windows;
using BastionFirewall.Helpers;
using BastionFirewall.Services;
using BastionFirewall.ViewModels;
using BastionFirewall.Views;

namespace BastionFirewall;

/// <summary>
/// 程序入口：创建服务与主窗口，处理命令行开关、授权提示与检查更新请求。
/// </summary>
public partial class App : Application
{
    private MainViewModel? _main;

    /// <summary>
    /// Switches: --simtraffic, --readonly, --test=selfcheck, --test=collector (AppPaths reads --datadir= itself).
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        bool Has(string name) => e.Args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        TrafficMonitor.SimulatedMode = Has("--simtraffic");
        AppServices.ReadOnlyMode = Has("--readonly");

        var services = AppServices.Create();
        _main = new MainViewModel(services);
        var window = new MainWindow(_main, services);
        MainWindow = window;
        window.Show();

        AppEvents.LicensePromptRequested += () => ShowLicensePrompt(services.License);
        AppEvents.UpdateCheckRequested += () => _ = CheckUpdateAsync(services, true);

        await _main.InitializeAsync();
        // Settings are known only once InitializeAsync has loaded them.
        if (services.Store.Settings.Tray.StartMinimizedToTray) window.Hide();

        if (Has("--test=selfcheck"))
        {
            await _main.RunSelfCheckAsync();
            return;
        }
        if (Has("--test=collector")) await _main.RunCollectorSelfTestAsync();
        if (services.Store.Settings.AutoCheckUpdate) await CheckUpdateAsync(services, false);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _main?.Dispose();
        AppServices.Current?.Shutdown();
        base.OnExit(e);
    }

    /// <summary>
    /// Shows the unauthorised prompt with the licence state and the machine code (copyable in the
    /// input box); OK picks a licence file and imports it.
    /// </summary>
    private static void ShowLicensePrompt(LicenseService license)
    {
        var prompt = LicenseTexts.UnauthorizedPrompt;
        var message = (string.IsNullOrEmpty(prompt) ? string.Empty : prompt + "\n\n") +
                      "授权状态：" + license.State.StatusText + "\n本机机器码：";
        if (DialogService.Prompt("软件授权", message, license.MachineCode, "", false, 96, "导入授权文件") == null) return;

        var path = DialogService.OpenFile("导入授权文件", "授权文件 (*.keys;*.lic;*.json)|*.keys;*.lic;*.json|所有文件 (*.*)|*.*");
        if (path == null) return;
        var result = license.ImportLicense(path);
        if (result.Success) DialogService.Info("软件授权", LicenseTexts.AuthorizedPrompt);
        else ToastService.Error(result.Message);
    }

    /// <summary>
    /// Checks the settings' update address. A newer version is downloaded, verified and applied,
    /// then the program exits; the start-up check (notice false) shows no dialog on the way.
    /// </summary>
    private static async Task CheckUpdateAsync(AppServices services, bool notice)
    {
        var updater = services.Updater;
        var result = await updater.CheckAsync(services.Store.Settings.UpdateUrl);
        if (result.Success && updater.Latest == null)
        {
            ToastService.Info(result.Message);
            return;
        }
        if (result.Success)
        {
            if (notice) DialogService.ForceUpdateNotice("发现新版本", result.Message + "将立即下载、校验并完成更新，随后程序自动重启。");
            result = await updater.DownloadAsync();
            if (result.Success) result = updater.Apply();
            if (result.Success)
            {
                Current.Shutdown();
                return;
            }
        }
        ToastService.Error(result.Message);
    }
}
