/*
 * Drives the main window by building one view model per page and exposing the sidebar list,
 * header, status bar and traffic texts computed from the shared AppServices. Those computed
 * properties read the services on every get, so nothing is cached. Service and app events may
 * arrive on any thread, so each handler posts a refresh through UiThread.Post, and the refresh
 * re-raises PropertyChanged for the affected properties. InitializeAsync is meant to run after
 * construction: it initializes the services, primes eight of the pages and clears IsInitializing.
 * Errors pass through ShowError into ErrorMessage, which a timer clears after 12 seconds, and
 * Dispose undoes every subscription the constructor made.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

namespace BastionFirewall.ViewModels
{
    public sealed class MainViewModel : ObservableObject, IDisposable
    {
        private readonly AppServices _services;
        private NavItem _selectedNav;
        private string _errorMessage;
        /// <summary>
        /// Created lazily on the first error and then reused for all later messages.
        /// </summary>
        private DispatcherTimer _errorTimer;
        // Held in a field so the forced-exit timer cannot be collected before it fires.
        private System.Threading.Timer? _exitTimer;
        /// <summary>
        /// Makes Dispose idempotent, so a second call neither unsubscribes nor disposes the pages
        /// again.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Starts true so the loading state is already shown before InitializeAsync runs.
        /// </summary>
        private bool _isInitializing = true;
        private string _initializingText = "正在初始化…";

        public MainViewModel(AppServices services)
        {
            _services = services;

            Dashboard = new DashboardViewModel(services);
            DriverPage = new DriverViewModel(services);
            PortsPage = new PortsViewModel(services);
            // The same view model type serves both address lists, and the bool selects which list
            // an instance handles: true for the whitelist page, false for the blacklist page.
            WhitelistPage = new IpListViewModel(services, true);
            BlacklistPage = new IpListViewModel(services, false);
            PolicyPage = new PolicyViewModel(services);
            ConnectionsPage = new ConnectionsViewModel(services);
            LogsPage = new LogsViewModel(services);
            SettingsPage = new SettingsViewModel(services);

            // The Key strings here are what NavigateToPage and PageSubtitle match against, and the
            // list order sets the sidebar order, with the first item as the default page.
            NavItems = new ObservableCollection<NavItem>
            {
                new NavItem { Key = "dashboard", Title = "仪表盘", Glyph = "\uEACD", Page = Dashboard },
                new NavItem { Key = "driver", Title = "驱动管理", Glyph = "\uEC19", Page = DriverPage },
                new NavItem { Key = "ports", Title = "放行端口", Glyph = "\uEB2D", Page = PortsPage },
                new NavItem { Key = "whitelist", Title = "IP白名单", Glyph = "\uEB77", Page = WhitelistPage },
                new NavItem { Key = "blacklist", Title = "IP黑名单", Glyph = "\uEABD", Page = BlacklistPage },
                new NavItem { Key = "policy", Title = "安全策略", Glyph = "\uEB53", Page = PolicyPage },
                new NavItem { Key = "connections", Title = "当前连接", Glyph = "\uEB31", Page = ConnectionsPage },
                new NavItem { Key = "logs", Title = "操作日志", Glyph = "\uEA82", Page = LogsPage },
                new NavItem { Key = "settings", Title = "设置", Glyph = "\uEAF8", Page = SettingsPage }
            };

            // Assigning the field directly bypasses the SelectedNav setter, so no OnNavigatedTo or
            // IsActive change runs during construction. InitializeAsync primes the pages later.
            _selectedNav = NavItems[0];

            TogglePolicyCommand = new AsyncRelayCommand(TogglePolicyAsync);
            DismissErrorCommand = new RelayCommand(() => ErrorMessage = null);

            // Each subscription here must have a matching removal in Dispose, or the services
            // would keep this instance alive and keep calling it.
            AppEvents.ErrorReported += OnErrorReported;
            AppEvents.NavigationRequested += OnNavigationRequested;
            _services.DriverStateChanged += OnDriverStateChanged;
            _services.PolicyStateChanged += OnPolicyStateChanged;
            _services.StatsChanged += OnStatsChanged;
            _services.Traffic.Updated += OnTrafficUpdated;

            RefreshStateProperties();
            RefreshTrafficProperties();
        }

        public DashboardViewModel Dashboard { get; }
        public DriverViewModel DriverPage { get; }
        public PortsViewModel PortsPage { get; }
        public IpListViewModel WhitelistPage { get; }
        public IpListViewModel BlacklistPage { get; }
        public PolicyViewModel PolicyPage { get; }
        public ConnectionsViewModel ConnectionsPage { get; }
        public LogsViewModel LogsPage { get; }
        public SettingsViewModel SettingsPage { get; }

        public ObservableCollection<NavItem> NavItems { get; }
        public AsyncRelayCommand TogglePolicyCommand { get; }
        public RelayCommand DismissErrorCommand { get; }

        public NavItem SelectedNav
        {
            get { return _selectedNav; }
            set
            {
                // Re-selecting the current item makes SetProperty return false, so OnNavigatedTo
                // does not run a second time.
                if (!SetProperty(ref _selectedNav, value)) return;
                // A null selection is stored, but CurrentPage, PageTitle and PageSubtitle are not
                // re-raised and no page callback runs.
                if (value == null) return;

                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(PageTitle));
                OnPropertyChanged(nameof(PageSubtitle));

                try
                {
                    // Only the dashboard has an activity flag. It becomes true when the dashboard
                    // is shown and false for any other page, and a failure here is ignored so
                    // navigation still goes on.
                    Dashboard.IsActive = value.Page == Dashboard;
                }
                catch { }

                // Pages that do not implement IPageViewModel get no callback. A throwing
                // OnNavigatedTo is logged rather than thrown back into the binding that set
                // SelectedNav.
                var page = value.Page as IPageViewModel;
                try
                {
                    page?.OnNavigatedTo();
                }
                catch (Exception ex)
                {
                    LogFile.Write("页面加载异常: " + ex);
                }
            }
        }

        public object CurrentPage => _selectedNav?.Page;

        public string PageTitle => _selectedNav?.Title ?? "仪表盘";

        public string PageSubtitle
        {
            get
            {
                // The default branch covers both the dashboard key and a null selection.
                switch (_selectedNav?.Key)
                {
                    case "driver": return "内核驱动安装、启动与维护";
                    case "ports": return "放行端口与推荐服务端口";
                    case "whitelist": return "白名单 IP 不受任何策略限制，可访问所有端口";
                    case "blacklist": return "黑名单 IP 禁止访问任何端口，放行端口也同样禁止";
                    case "policy": return "安全策略与自动拉黑规则";
                    case "connections": return "TCP 连接快照（按远端 IP 聚合，手动刷新）";
                    case "logs": return "驱动拦截事件与用户操作记录";
                    case "settings": return "采集配置、开机自启动与配置文件";
                    default: return "防护概览与实时统计";
                }
            }
        }

        /// <summary>
        /// A null DriverState counts as not running.
        /// </summary>
        public bool IsDriverRunning => _services.DriverState != null && _services.DriverState.Running;

        /// <summary>驱动状态样式：running / stopped / missing</summary>
        public string DriverStateKind
        {
            get
            {
                // Checks run in order of precedence: running wins over installed, and a null state
                // is "missing". For example, Running=false with ServiceInstalled=true gives
                // "stopped".
                var state = _services.DriverState;
                if (state != null && state.Running) return "running";
                if (state != null && state.ServiceInstalled) return "stopped";
                return "missing";
            }
        }

        public string DriverStateText
        {
            get
            {
                var state = _services.DriverState;
                // A driver that is running but reports DeviceAvailable=false still counts as
                // running, and its text adds a device warning.
                if (state != null && state.Running) return state.DeviceAvailable ? "驱动运行中" : "驱动运行中 · 设备异常";
                if (state != null && state.ServiceInstalled) return "驱动已停止";
                return "驱动未安装";
            }
        }

        public bool IsPolicyRunning => _services.PolicyEnabled;

        public string PolicyButtonText => IsPolicyRunning ? "停止防护" : "启动防护";
        public string PolicyButtonIcon => IsPolicyRunning ? "\uEAD7" : "\uEB2C";
        public string PolicyStatusHint
        {
            get
            {
                // The checks run in order: an enabled policy first, then whether the driver is
                // ready, and only then the plain "not enabled" hint.
                if (IsPolicyRunning) return "防护运行中 · 按策略拦截";
                if (!_services.DriverReady) return "驱动未运行";
                return "防护未启用";
            }
        }

        public bool IsInitializing
        {
            get { return _isInitializing; }
            private set { SetProperty(ref _isInitializing, value); }
        }

        public string InitializingText
        {
            get { return _initializingText; }
            private set { SetProperty(ref _initializingText, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set
            {
                // Setting the same message again returns here, so a repeated identical error does
                // not restart the 12-second timer.
                if (!SetProperty(ref _errorMessage, value)) return;
                OnPropertyChanged(nameof(HasError));
                // A null or empty value clears the banner without starting the timer.
                if (!string.IsNullOrEmpty(value)) StartErrorTimer();
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

        public string VersionText => "v" + UpdateService.CurrentVersion;
        public string FooterText => "示例软件工作室";

        /// <summary>
        /// Each property takes its own snapshot. "N0" formats using the current culture with group
        /// separators and no decimals, so 12345 shows as "12,345" under an English culture.
        /// </summary>
        public string TrafficInText => "↓ " + _services.Traffic.GetSnapshot().InboundPps.ToString("N0") + " 包/秒";
        public string TrafficOutText => "↑ " + _services.Traffic.GetSnapshot().OutboundPps.ToString("N0") + " 包/秒";
        public string TrafficBlockedText => "⛔ " + _services.Traffic.GetSnapshot().BlockedPps.ToString("N0") + " 包/秒";

        public string TrafficInTooltip =>
            "入站累计：" + _services.Traffic.GetSnapshot().TotalPacketsIn.ToString("N0") + " 包";

        public string TrafficOutTooltip =>
            "出站累计：" + _services.Traffic.GetSnapshot().TotalPacketsOut.ToString("N0") + " 包";

        public string TrafficBlockedTooltip
        {
            get
            {
                // One snapshot feeds both lines, so the total and the hourly figure come from the
                // same sample.
                var snap = _services.Traffic.GetSnapshot();
                return "拦截累计：" + snap.TotalBlockedPackets.ToString("N0") + " 包\n" +
                       "本小时拦截：" + snap.HourBlockedPackets.ToString("N0") + " 包";
            }
        }

        public string TrafficHintText
        {
            get
            {
                // Simulated mode is checked before driver availability, so it wins even when the
                // driver is down.
                if (TrafficMonitor.SimulatedMode) return "模拟数据：每秒采样一次（--simtraffic，不访问驱动）";
                if (!_services.Traffic.GetSnapshot().DriverAvailable) return "驱动未运行：包速显示为 0";
                return "实时包速：每秒采样一次（GET_STATUS）";
            }
        }

        private void OnTrafficUpdated()
        {
            UiThread.Post(RefreshTrafficProperties);
        }

        private void RefreshTrafficProperties()
        {
            OnPropertyChanged(nameof(TrafficInText));
            OnPropertyChanged(nameof(TrafficOutText));
            OnPropertyChanged(nameof(TrafficBlockedText));
            OnPropertyChanged(nameof(TrafficInTooltip));
            OnPropertyChanged(nameof(TrafficOutTooltip));
            OnPropertyChanged(nameof(TrafficBlockedTooltip));
            OnPropertyChanged(nameof(TrafficHintText));
        }

        public async Task InitializeAsync()
        {
            // Set again here because the method may run when the flag is already false.
            IsInitializing = true;
            InitializingText = "正在加载配置…";
            try
            {
                // ConfigureAwait(true) resumes on the caller's context, which the later property
                // setters and page calls rely on.
                var result = await _services.InitializeAsync().ConfigureAwait(true);
                // A failed result shows an error but does not stop the page loading below. A
                // successful result with a non-blank message becomes an info toast.
                if (!result.Success)
                {
                    ShowError(result.Message);
                }
                else if (!string.IsNullOrWhiteSpace(result.Message))
                {
                    ToastService.Info(result.Message);
                }

                InitializingText = "正在加载界面数据…";
                // ConnectionsPage is not primed here, so it loads only when the user navigates to
                // it.
                Dashboard.OnNavigatedTo();
                DriverPage.OnNavigatedTo();
                PolicyPage.OnNavigatedTo();
                WhitelistPage.OnNavigatedTo();
                BlacklistPage.OnNavigatedTo();
                PortsPage.OnNavigatedTo();
                LogsPage.OnNavigatedTo();
                SettingsPage.OnNavigatedTo();
                RefreshStateProperties();
            }
            catch (Exception ex)
            {
                LogFile.Write("主界面初始化失败: " + ex);
                ShowError("初始化失败：" + ex.Message);
            }
            finally
            {
                // Runs on success, on a failed result and on an exception alike, so the loading
                // state never stays on.
                IsInitializing = false;
            }
        }

        /// <summary>HTTP 采集自测。</summary>
        public async Task RunCollectorSelfTestAsync()
        {
            // Changes the current collector settings object in place, forcing it on with port
            // 18080, then stores it and starts the collector. The outcome is only written to the
            // log.
            var cfg = _services.Store.Settings.Collector;
            cfg.Enabled = true;
            cfg.Port = 18080;
            _services.Store.UpdateSettings(c => c.Collector = cfg, false);
            var result = await _services.StartCollectorAsync(true, true).ConfigureAwait(true);
            LogFile.Write("自测 HTTP 采集: " + result.Message + " / running=" + _services.Collector.IsRunning);
        }

        /// <summary>
        /// GUI 功能自测（--test=selfcheck），完成后退出程序。
        /// </summary>
        public async Task RunSelfCheckAsync()
        {
            LogFile.Write("开始 GUI 功能自测（--test=selfcheck）");
            try
            {
                // Task.Run moves the self-check off the UI thread, and ConfigureAwait(true) brings
                // the logging and shutdown back to the caller's context.
                var result = await Task.Run(async () =>
                {
                    return await SelfCheckRunner.RunAsync(_services).ConfigureAwait(false);
                }).ConfigureAwait(true);

                LogFile.Write("GUI 功能自测结果: " + result.Message);
            }
            catch (Exception ex)
            {
                LogFile.Write("GUI 功能自测异常: " + ex);
            }
            finally
            {
                var app = Application.Current;
                if (app != null)
                    UiThread.Post(() => { try { app.Shutdown(); } catch { } });
                try
                {
                    // As a backstop, a one-shot timer (its period is Timeout.Infinite) calls
                    // Environment.Exit(0) after 4000 ms even if the normal shutdown has not
                    // finished.
                    _exitTimer = new System.Threading.Timer(_ =>
                    {
                        try { Environment.Exit(0); } catch { }
                    }, null, 4000, System.Threading.Timeout.Infinite);
                }
                catch { }
            }
        }

        private async Task TogglePolicyAsync()
        {
            // Without a ready driver the toggle does nothing but warn. It also raises a navigation
            // request, which comes back through OnNavigationRequested and opens the driver page.
            if (!_services.DriverReady)
            {
                ToastService.Warning("驱动未运行，请先在「驱动管理」启动驱动。");
                AppEvents.RequestNavigation("driver");
                return;
            }

            // Only stopping asks for confirmation. Starting the policy goes straight through.
            if (_services.PolicyEnabled)
            {
                var ok = DialogService.Confirm(
                    "停止防护",
                    "停止防护后，所有 IP 均可访问本机端口，白名单 / 放行端口限制将失效。\n" +
                    "已建立的连接不受影响。\n\n" +
                    "确定要停止防护吗？",
                    "停止防护",
                    true,
                    "取消");
                if (!ok) return;
            }

            // Requests the opposite of the current state, then refreshes right away without
            // waiting for the PolicyStateChanged event.
            await _services.SetPolicyEnabledAsync(!_services.PolicyEnabled).ConfigureAwait(true);
            RefreshStateProperties();
        }

        private void OnDriverStateChanged()
        {
            UiThread.Post(RefreshStateProperties);
        }

        private void OnPolicyStateChanged()
        {
            UiThread.Post(RefreshStateProperties);
        }

        private void OnStatsChanged()
        {
            UiThread.Post(RefreshStateProperties);
        }

        private void RefreshStateProperties()
        {
            OnPropertyChanged(nameof(IsDriverRunning));
            OnPropertyChanged(nameof(DriverStateKind));
            OnPropertyChanged(nameof(DriverStateText));
            OnPropertyChanged(nameof(IsPolicyRunning));
            OnPropertyChanged(nameof(PolicyButtonText));
            OnPropertyChanged(nameof(PolicyButtonIcon));
            OnPropertyChanged(nameof(PolicyStatusHint));
        }

        private void OnErrorReported(string message)
        {
            ShowError(message);
        }

        public void ShowError(string message)
        {
            // Blank messages are dropped, so they show neither a banner nor a toast.
            if (string.IsNullOrWhiteSpace(message)) return;
            ErrorMessage = message;
            ToastService.Error(message);
        }

        private void StartErrorTimer()
        {
            if (_errorTimer == null)
            {
                // Background priority lets the tick wait behind normal UI work, and the 12-second
                // interval sets how long a message stays visible.
                _errorTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(12) };
                _errorTimer.Tick += (s, e) =>
                {
                    _errorTimer.Stop();
                    ErrorMessage = null;
                };
            }
            // Stopping and then starting restarts the countdown, so each new message gets the full
            // 12 seconds.
            _errorTimer.Stop();
            _errorTimer.Start();
        }

        private void OnNavigationRequested(string key)
        {
            NavigateToPage(key);
        }

        public void NavigateToPage(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            foreach (var item in NavItems)
            {
                // The match ignores case, so "Driver" selects the driver page. An unknown key
                // leaves the selection unchanged.
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Goes through the setter so that the page notifications and OnNavigatedTo
                    // run.
                    SelectedNav = item;
                    return;
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            AppEvents.ErrorReported -= OnErrorReported;
            AppEvents.NavigationRequested -= OnNavigationRequested;
            _services.DriverStateChanged -= OnDriverStateChanged;
            _services.PolicyStateChanged -= OnPolicyStateChanged;
            _services.StatsChanged -= OnStatsChanged;
            _services.Traffic.Updated -= OnTrafficUpdated;
            // The pages are disposed only after every handler is detached, so no posted refresh is
            // triggered by a late event during teardown.
            Dashboard.Dispose();
            DriverPage.Dispose();
            PortsPage.Dispose();
            WhitelistPage.Dispose();
            BlacklistPage.Dispose();
            PolicyPage.Dispose();
            ConnectionsPage.Dispose();
            LogsPage.Dispose();
            SettingsPage.Dispose();
        }
    }
}
