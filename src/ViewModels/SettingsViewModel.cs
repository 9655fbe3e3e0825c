/*
 * Backs the settings page: it copies stored settings into bindable fields, writes each toggle
 * change back to the store with a toast, and drives the HTTP collector, startup registration and
 * configuration export/import through the shared AppServices. LoadFromSettings fills the fields
 * directly while _loading is set, so reloading never writes back to the store. Collector edits
 * (port, token, host, flags) stay local until Save or Start, and both validate through
 * BuildCollectorConfig. Collector events are posted to the UI thread to refresh the status line,
 * and Dispose removes those subscriptions.
 */
using System;
using System.Threading.Tasks;
using Bastion.Firewall;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

namespace BastionFirewall.ViewModels
{
    /// <summary>
    /// 设置页视图模型：网络采集服务、开机自启动、配置备份与关于信息。
    /// </summary>
    public sealed class SettingsViewModel : ObservableObject, IPageViewModel, IDisposable
    {
        private readonly AppServices _services;
        /// <summary>
        /// True only inside LoadFromSettings; while it is set, the toggle setters return before
        /// persisting or showing a toast.
        /// </summary>
        private bool _loading;
        private bool _disposed;

        /// <summary>
        /// Same value that CollectorCodePreview falls back to when the port text is invalid.
        /// </summary>
        private string _collectorPortText = "18080";
        private string _collectorToken = string.Empty;
        /// <summary>
        /// Not bound to the view; it carries the stored API token through to BuildCollectorConfig,
        /// and a token is generated when the stored one is blank.
        /// </summary>
        private string _collectorApiToken = string.Empty;
        private string _collectorHost = string.Empty;
        private bool _trustXForwardedFor;
        private bool _publicOnly;
        private string _collectorStatusText = "采集未启用";
        /// <summary>
        /// Holds "running" or "stopped", as set by RefreshCollectorStatus.
        /// </summary>
        private string _collectorStatusKind = "stopped";

        private bool _autoStartEnabled;
        private string _autoStartStatusText = "查询中…";

        /// <summary>
        /// The defaults of these toggle fields are overwritten by LoadFromSettings when the
        /// constructor runs.
        /// </summary>
        private bool _autoRestorePolicy = true;
        private bool _autoEnsurePorts = true;

        private bool _isBusy;
        private bool _autoWhitelistLocalIps = true;
        private bool _autoCheckUpdate = true;

        private bool _closeToTray = true;
        private bool _startMinimizedToTray;
        private bool _trayBalloonNotify = true;

        public SettingsViewModel(AppServices services)
        {
            _services = services;

            GenerateTokenCommand = new RelayCommand(GenerateToken);
            DetectHostCommand = new RelayCommand(() =>
            {
                // Routed through the setter so the preview updates, then raised again even when
                // the detected host equals the current one.
                CollectorHost = SystemInfo.GetPrimaryLanIp();
                OnPropertyChanged(nameof(CollectorCodePreview));
            });
            SaveCollectorCommand = new AsyncRelayCommand(SaveCollectorAsync);
            StartCollectorCommand = new AsyncRelayCommand(StartCollectorAsync);
            StopCollectorCommand = new AsyncRelayCommand(StopCollectorAsync);
            OpenCollectorDialogCommand = new RelayCommand(() => DialogService.ShowCollector());

            ToggleAutoStartCommand = new AsyncRelayCommand(ToggleAutoStartAsync);

            OpenConfigFolderCommand = new RelayCommand(() => DialogService.OpenFolder(AppPaths.Root));
            ExportConfigCommand = new RelayCommand(ExportConfig);
            ImportConfigCommand = new AsyncRelayCommand(ImportConfigAsync);

            OpenAboutCommand = new RelayCommand(() => DialogService.ShowAbout());
            CheckUpdateCommand = new RelayCommand(() => AppEvents.RequestUpdateCheck());
            // The startup-registration query is started without awaiting, so the other two
            // refreshes happen while it runs.
            RefreshCommand = new RelayCommand(() =>
            {
                LoadFromSettings();
                _ = RefreshAutoStartAsync();
                RefreshCollectorStatus();
            });

            // These handlers are removed in Dispose; both only post a status refresh to the UI
            // thread.
            _services.Collector.StatusChanged += OnCollectorChanged;
            _services.Collector.IpCollected += OnCollectorIp;

            // Only settings are loaded here: the startup status stays "查询中…" and the collector
            // text stays at its default until OnNavigatedTo or Refresh runs.
            LoadFromSettings();
        }

        #region 命令

        public RelayCommand GenerateTokenCommand { get; }
        public RelayCommand DetectHostCommand { get; }
        public AsyncRelayCommand SaveCollectorCommand { get; }
        public AsyncRelayCommand StartCollectorCommand { get; }
        public AsyncRelayCommand StopCollectorCommand { get; }
        public RelayCommand OpenCollectorDialogCommand { get; }
        public AsyncRelayCommand ToggleAutoStartCommand { get; }
        public RelayCommand OpenConfigFolderCommand { get; }
        public RelayCommand ExportConfigCommand { get; }
        public AsyncRelayCommand ImportConfigCommand { get; }
        public RelayCommand OpenAboutCommand { get; }
        public RelayCommand CheckUpdateCommand { get; }
        public RelayCommand RefreshCommand { get; }

        #endregion

        #region 绑定属性 - 采集服务

        /// <summary>
        /// The three text properties below each raise CollectorCodePreview whenever their value
        /// actually changes.
        /// </summary>
        public string CollectorPortText
        {
            get => _collectorPortText;
            set
            {
                if (SetProperty(ref _collectorPortText, value))
                    OnPropertyChanged(nameof(CollectorCodePreview));
            }
        }

        public string CollectorToken
        {
            get => _collectorToken;
            set
            {
                if (SetProperty(ref _collectorToken, value))
                    OnPropertyChanged(nameof(CollectorCodePreview));
            }
        }

        public string CollectorHost
        {
            get => _collectorHost;
            set
            {
                if (SetProperty(ref _collectorHost, value))
                    OnPropertyChanged(nameof(CollectorCodePreview));
            }
        }

        /// <summary>
        /// This flag and PublicOnly do not affect the preview; they reach the store only through
        /// Save or Start.
        /// </summary>
        public bool TrustXForwardedFor
        {
            get => _trustXForwardedFor;
            set => SetProperty(ref _trustXForwardedFor, value);
        }

        public bool PublicOnly
        {
            get => _publicOnly;
            set => SetProperty(ref _publicOnly, value);
        }

        public string CollectorStatusText
        {
            get => _collectorStatusText;
            private set => SetProperty(ref _collectorStatusText, value);
        }

        public string CollectorStatusKind
        {
            get => _collectorStatusKind;
            private set => SetProperty(ref _collectorStatusKind, value);
        }

        /// <summary>跨电脑采集用的一键复制代码。</summary>
        public string CollectorCodePreview
        {
            get
            {
                // Invalid port text falls back to 18080: "abc", "0" or "70000" give 18080, while
                // "8080" gives 8080. A blank host uses the primary LAN IP, and a blank token shows
                // the literal "<token>" placeholder.
                if (!int.TryParse(CollectorPortText, out int port) || port < 1 || port > 65535) port = 18080;
                return HttpCollector.BuildCollectCode(
                    string.IsNullOrWhiteSpace(CollectorHost) ? SystemInfo.GetPrimaryLanIp() : CollectorHost.Trim(),
                    port,
                    string.IsNullOrWhiteSpace(CollectorToken) ? "<token>" : CollectorToken);
            }
        }

        #endregion

        #region 绑定属性 - 开机自启动

        /// <summary>
        /// Set only from RefreshAutoStartAsync, so it reflects the queried registration rather than
        /// the last click.
        /// </summary>
        public bool AutoStartEnabled
        {
            get => _autoStartEnabled;
            private set
            {
                if (SetProperty(ref _autoStartEnabled, value))
                    OnPropertyChanged(nameof(AutoStartButtonText));
            }
        }

        public string AutoStartButtonText => AutoStartEnabled ? "关闭开机自启动" : "开启开机自启动";

        public string AutoStartStatusText
        {
            get => _autoStartStatusText;
            private set => SetProperty(ref _autoStartStatusText, value);
        }

        #endregion

        #region 绑定属性 - 启动行为

        public bool AutoRestorePolicy
        {
            get => _autoRestorePolicy;
            set
            {
                // Same pattern in every toggle below: nothing happens unless the value changed,
                // and nothing is saved or shown during a load. Otherwise the matching setting is
                // updated through the store and a toast confirms it.
                if (!SetProperty(ref _autoRestorePolicy, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.AutoRestorePolicy = value);
                ToastService.Success(value ? "已开启：下次启动自动恢复上次防护状态。" : "已关闭：下次启动不自动恢复防护状态。");
            }
        }

        public bool AutoEnsurePorts
        {
            get => _autoEnsurePorts;
            set
            {
                if (!SetProperty(ref _autoEnsurePorts, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.AutoEnsureRecommendedPorts = value);
                ToastService.Success(value ? "已开启：启动时自动放行 RDP / 80 / 443。" : "已关闭：启动时不自动放行推荐端口。");
            }
        }

        /// <summary>
        /// Raised around the async collector, startup-registration operations.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        public bool AutoWhitelistLocalIps
        {
            get => _autoWhitelistLocalIps;
            set
            {
                if (!SetProperty(ref _autoWhitelistLocalIps, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.AutoWhitelistLocalIps = value);
                ToastService.Success(value ? "已开启：启动时自动把本机 IP 加入白名单。" : "已关闭：启动时不自动加入本机 IP。");
            }
        }

        #endregion

        #region 绑定属性 - 自动更新

        public bool AutoCheckUpdate
        {
            get => _autoCheckUpdate;
            set
            {
                if (!SetProperty(ref _autoCheckUpdate, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.AutoCheckUpdate = value);
                ToastService.Success(value ? "已开启：启动时自动检查更新。" : "已关闭：启动时不再自动检查更新。");
            }
        }

        /// <summary>
        /// A fixed string shown for display; it is not read from settings.
        /// </summary>
        public string UpdateSourceText => "https://update.example/update/fhq.json";

        public string UpdateInfoText =>
            "当前版本 v" + UpdateService.CurrentVersion + "。本软件为强制静默更新：检测到新版本后会在后台自动下载并校验，随后自动完成更新并重启，全程无弹窗、无需人工确认。";

        #endregion

        #region 绑定属性 - 托盘

        public bool CloseToTray
        {
            get => _closeToTray;
            set
            {
                if (!SetProperty(ref _closeToTray, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.Tray.CloseToTray = value);
                ToastService.Success(value ? "已开启：点击关闭按钮时隐藏到系统托盘。" : "已关闭：点击关闭按钮将直接退出程序。");
            }
        }

        public bool StartMinimizedToTray
        {
            get => _startMinimizedToTray;
            set
            {
                if (!SetProperty(ref _startMinimizedToTray, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.Tray.StartMinimizedToTray = value);
                ToastService.Success(value ? "已开启：下次启动直接最小化到系统托盘。" : "已关闭：启动时正常显示主窗口。");
            }
        }

        public bool TrayBalloonNotify
        {
            get => _trayBalloonNotify;
            set
            {
                if (!SetProperty(ref _trayBalloonNotify, value)) return;
                if (_loading) return;
                _services.Store.UpdateSettings(c => c.Tray.TrayBalloonNotify = value);
                ToastService.Success(value ? "已开启：托盘气泡提醒自动拉黑等重要事件。" : "已关闭：不再显示托盘气泡提醒。");
            }
        }

        #endregion

        #region 绑定属性 - 关于

        public string ProductNameText => "迈越防火墙（Welrenix Firewall）";
        public string VersionText => UpdateService.CurrentVersion;
        /// <summary>
        /// The protocol constant is formatted as eight uppercase hex digits; a value of 255 would
        /// appear as 0x000000FF.
        /// </summary>
        public string ProtocolText => "1.0（0x" + BastionIoctl.ProtocolVersion.ToString("X8") + "）";
        public string DriverPathText => AppPaths.DefaultDriverPath;
        public string InstalledDriverPathText => AppPaths.InstalledDriverPath;
        public string DataDirText => AppPaths.Root;
        public string ConfigFileText => AppPaths.ConfigFile;
        public string FrameworkText => ".NET " + Environment.Version + " / WPF";
        public string DriverStateText
        {
            get
            {
                // A missing driver state counts as not installed; the installed check comes before
                // the running check.
                var s = _services.DriverState;
                if (s == null || !s.ServiceInstalled) return "未安装";
                if (!s.Running) return "已安装 / 未运行";
                return "运行中";
            }
        }

        #endregion

        #region 页面加载

        public void OnNavigatedTo()
        {
            LoadFromSettings();
            RefreshCollectorStatus();
            _ = RefreshAutoStartAsync();
        }

        /// <summary>
        /// Fields are assigned directly, not through setters, so loading never writes back to the
        /// store or shows toasts. Change notifications are raised only after _loading is cleared. A
        /// blank API token is replaced by a fresh one that exists only in memory until a Save or
        /// Start. A blank public host shows the LAN IP, and a null Tray section falls back to new
        /// TraySettings defaults.
        /// </summary>
        private void LoadFromSettings()
        {
            _loading = true;
            try
            {
                var cfg = _services.Store.Settings;
                _collectorPortText = cfg.Collector.Port.ToString();
                _collectorToken = cfg.Collector.Token;
                _collectorApiToken = string.IsNullOrWhiteSpace(cfg.Collector.ApiToken) ? CollectorConfig.CreateToken() : cfg.Collector.ApiToken;
                _collectorHost = string.IsNullOrWhiteSpace(cfg.Collector.PublicHost) ? SystemInfo.GetPrimaryLanIp() : cfg.Collector.PublicHost;
                _trustXForwardedFor = cfg.Collector.TrustXForwardedFor;
                _publicOnly = cfg.Collector.PublicOnly;
                _autoRestorePolicy = cfg.AutoRestorePolicy;
                _autoEnsurePorts = cfg.AutoEnsureRecommendedPorts;
                _autoWhitelistLocalIps = cfg.AutoWhitelistLocalIps;
                _autoCheckUpdate = cfg.AutoCheckUpdate;
                var tray = cfg.Tray ?? new TraySettings();
                _closeToTray = tray.CloseToTray;
                _startMinimizedToTray = tray.StartMinimizedToTray;
                _trayBalloonNotify = tray.TrayBalloonNotify;
            }
            finally
            {
                _loading = false;
            }

            OnPropertyChanged(nameof(CollectorPortText));
            OnPropertyChanged(nameof(CollectorToken));
            OnPropertyChanged(nameof(CollectorHost));
            OnPropertyChanged(nameof(TrustXForwardedFor));
            OnPropertyChanged(nameof(PublicOnly));
            OnPropertyChanged(nameof(AutoRestorePolicy));
            OnPropertyChanged(nameof(AutoEnsurePorts));
            OnPropertyChanged(nameof(AutoWhitelistLocalIps));
            OnPropertyChanged(nameof(AutoCheckUpdate));
            OnPropertyChanged(nameof(CloseToTray));
            OnPropertyChanged(nameof(StartMinimizedToTray));
            OnPropertyChanged(nameof(TrayBalloonNotify));
            OnPropertyChanged(nameof(CollectorCodePreview));
            OnPropertyChanged(nameof(DriverStateText));
        }

        private async Task RefreshAutoStartAsync()
        {
            try
            {
                // The query runs on the thread pool. On failure, the exception message goes into
                // the status text and AutoStartEnabled keeps its previous value.
                bool enabled = await Task.Run(() => StartupManager.IsEnabled());
                AutoStartEnabled = enabled;
                AutoStartStatusText = enabled ? "已开启 · 登录时以管理员权限自动启动" : "未开启";
            }
            catch (Exception ex)
            {
                AutoStartStatusText = "查询失败：" + ex.Message;
            }
        }

        private void RefreshCollectorStatus()
        {
            var coll = _services.Collector;
            if (coll.IsRunning)
            {
                CollectorStatusKind = "running";
                // Example: with port 18080 and 5 accepted, the text reads "运行中 · 端口 18080 · 已采集 5
                // 个 IP".
                CollectorStatusText = "运行中 · 端口 " + coll.Port + " · 已采集 " + coll.TotalAccepted + " 个 IP";
            }
            else
            {
                CollectorStatusKind = "stopped";
                CollectorStatusText = "未运行";
            }
        }

        #endregion

        #region 操作 - 采集服务

        /// <summary>
        /// The new token only reaches the fields and the preview; it is stored once Save or Start
        /// succeeds.
        /// </summary>
        private void GenerateToken()
        {
            CollectorToken = CollectorConfig.CreateToken();
            ToastService.Success("已生成新的采集 Token。");
        }

        /// <summary>
        /// Returns false with a user message on the first failed check, and config is null in that
        /// case. The port must parse to 1–65535. The token is only checked for a trimmed length of
        /// exactly 32 characters.
        /// </summary>
        private bool BuildCollectorConfig(out CollectorConfig? config, out string? error)
        {
            error = null;
            if (!int.TryParse(CollectorPortText, out int port) || port < 1 || port > 65535)
            {
                error = "监听端口无效，请输入 1~65535 的数字。";
                config = null;
                return false;
            }
            string token = (CollectorToken ?? string.Empty).Trim();
            if (token.Length != 32)
            {
                error = "Token 必须是 32 位十六进制字符串，请点击「重新生成」。";
                config = null;
                return false;
            }
            // Enabled is kept true if the collector is running or was already enabled, so building
            // a config never switches it off.
            config = new CollectorConfig
            {
                Enabled = _services.Collector.IsRunning || _services.Store.Settings.Collector.Enabled,
                Port = port,
                Token = token,
                ApiToken = string.IsNullOrWhiteSpace(_collectorApiToken) ? CollectorConfig.CreateToken() : _collectorApiToken,
                PublicHost = (CollectorHost ?? string.Empty).Trim(),
                TrustXForwardedFor = TrustXForwardedFor,
                PublicOnly = PublicOnly
            };
            return true;
        }

        private async Task SaveCollectorAsync()
        {
            if (!BuildCollectorConfig(out var cfg, out var err))
            {
                ToastService.Error(err!);
                return;
            }

            IsBusy = true;
            try
            {
                // startNow is true only when the collector is currently running. The preview is
                // raised afterwards because the saved host or token may differ from the one shown.
                await _services.ApplyCollectorConfigAsync(cfg!, startNow: _services.Collector.IsRunning).ConfigureAwait(true);
                OnPropertyChanged(nameof(CollectorCodePreview));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task StartCollectorAsync()
        {
            if (!BuildCollectorConfig(out var cfg, out var err))
            {
                ToastService.Error(err!);
                return;
            }

            // The validated config goes into the in-memory settings without persisting, before the
            // start call; nothing is written when validation fails.
            _services.Store.UpdateSettings(c => c.Collector = cfg!, persist: false);
            IsBusy = true;
            try
            {
                await _services.StartCollectorAsync(persistEnabled: true, notify: true).ConfigureAwait(true);
                RefreshCollectorStatus();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task StopCollectorAsync()
        {
            IsBusy = true;
            try
            {
                await _services.StopCollectorAsync(persistEnabled: true, notify: true).ConfigureAwait(true);
                RefreshCollectorStatus();
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region 操作 - 自启动

        /// <summary>
        /// Branches on the last queried state. Enabling requires the executable at AppPaths.ExePath
        /// to exist; otherwise it shows an error and returns, and the finally block still clears
        /// IsBusy.
        /// </summary>
        private async Task ToggleAutoStartAsync()
        {
            IsBusy = true;
            try
            {
                OperationResult result;
                if (AutoStartEnabled)
                {
                    result = await Task.Run(() => StartupManager.Disable());
                }
                else
                {
                    string exe = AppPaths.ExePath;
                    if (!System.IO.File.Exists(exe))
                    {
                        ToastService.Error("未找到程序路径：" + exe);
                        return;
                    }
                    result = await Task.Run(() => StartupManager.Enable(exe));
                }
                // AutoStartEnabled still holds the state from before the toggle here, so "关闭" is
                // logged when disabling. The refresh afterwards re-reads the real registration.
                _services.LogOperation("开机自启动", AutoStartEnabled ? "关闭" : "开启", result.Message);
                if (result.Success) ToastService.Success(result.Message);
                else ToastService.Error(result.Message);
                await RefreshAutoStartAsync();
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region 操作 - 配置

        private void ExportConfig()
        {
            // The suggested file name carries a timestamp formatted as yyyyMMdd_HHmmss; a
            // cancelled dialog gives an empty path and returns.
            string? path = DialogService.SaveFile("导出配置", "配置文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                "bastion-config_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Logging and the success toast are skipped if the export throws; the error toast
                // shows the exception message instead.
                _services.Store.ExportBundle(path);
                _services.LogOperation("导出配置", System.IO.Path.GetFileName(path), "成功");
                ToastService.Success("配置已导出：" + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                ToastService.Error("导出配置失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Asks for a file, then for confirmation, because the import overwrites the current
        /// settings, lists and ports. ImportBundle runs on the thread pool and returns how many
        /// protected blacklist addresses it removed. That count is added to the log entry and the
        /// toast only when it is above zero.
        /// </summary>
        private async Task ImportConfigAsync()
        {
            string path = DialogService.OpenFile("导入配置", "配置文件 (*.json)|*.json|所有文件 (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;

            if (!DialogService.Confirm("导入配置",
                "导入会覆盖当前的设置、白名单、黑名单与放行端口配置。\n\n文件：" + System.IO.Path.GetFileName(path) + "\n\n确定导入吗？",
                "导入", true, "取消")) return;

            try
            {
                int removed = await Task.Run(() => _services.Store.ImportBundle(path));
                _services.LogOperation("导入配置", System.IO.Path.GetFileName(path), "成功" + (removed > 0 ? "（已剔除受保护黑名单地址 " + removed + " 个）" : string.Empty));
                // The fields are reloaded after the import, so the page shows the imported values
                // without persisting them a second time.
                LoadFromSettings();
                RefreshCollectorStatus();
                ToastService.Success(removed > 0
                    ? "配置导入成功，已自动剔除 " + removed + " 个受保护地址（本机 / 网关 / DNS / 回环，禁止加入黑名单）。"
                    : "配置导入成功。");
            }
            catch (Exception ex)
            {
                ToastService.Error("导入配置失败：" + ex.Message);
            }
        }

        #endregion

        #region 事件

        /// <summary>
        /// Both collector handlers post the same refresh; a newly collected address only changes
        /// the accepted count in the status text.
        /// </summary>
        private void OnCollectorChanged()
        {
            UiThread.Post(RefreshCollectorStatus);
        }

        private void OnCollectorIp(string ip)
        {
            UiThread.Post(RefreshCollectorStatus);
        }

        /// <summary>
        /// Safe to call repeatedly: the second call returns early, so the handlers are removed only
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _services.Collector.StatusChanged -= OnCollectorChanged;
            _services.Collector.IpCollected -= OnCollectorIp;
        }

        #endregion
    }
}
