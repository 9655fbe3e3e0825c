/*
 * Backs the dashboard page of the firewall UI. It turns the services' driver, policy, list,
 * collector, block-log and traffic state into bindable text, and exposes commands to toggle
 * protection, refresh, add recommended ports and sync configuration. Driver, policy and stats
 * events are coalesced through 500 ms one-shot timers before every property is re-raised. Appended
 * blocks reach the recent-events list the same way after being posted to the UI thread, while
 * traffic updates are posted straight to RefreshTraffic. Event-driven work is skipped whenever
 * IsActive is false. OnNavigatedTo re-raises everything, starts a background status fetch and arms
 * a one-minute timer that navigates to the ports page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

namespace BastionFirewall.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IPageViewModel, IDisposable
{

    private readonly AppServices _services;

    /// <summary>
    /// Guards RefreshAsync against re-entry; it stays true from the start of a manual refresh until
    /// its finally block.
    /// </summary>
    private bool _isRefreshing;

    /// <summary>
    /// Set while a 500 ms RefreshAll timer is pending, so further state or stats events in that
    /// window are dropped instead of queuing more timers.
    /// </summary>
    private bool _refreshQueued;

    /// <summary>
    /// Same coalescing flag as _refreshQueued, but for the recent-events timer driven by appended
    /// block records.
    /// </summary>
    private bool _recentQueued;

    private IReadOnlyList<BlockRecord> _recentEvents = new List<BlockRecord>();

    /// <summary>
    /// Starts true, yet the auto-switch timer is only armed by OnNavigatedTo or by a false-to-true
    /// change of IsActive.
    /// </summary>
    private bool _isActive = true;

    private string _lastUpdateText = "尚未刷新";

    private IReadOnlyList<TrafficSample> _trafficSamples = Array.Empty<TrafficSample>();

    private bool _showInbound = true;

    private bool _showOutbound = true;

    private bool _showBlocked = true;

    private string _hourBlockedText = "0";

    private string _hourBlockedHint = "整点自动归零 · 本小时已过 0 分钟";

    private string _totalBlockedPacketsText = "累计拦截包数 0";

    /// <summary>
    /// Counts RefreshTraffic calls that get past the IsActive check; only odd values reload the
    /// chart history.
    /// </summary>
    private int _trafficTick;

    /// <summary>
    /// Created lazily by StartAutoSwitchTimer and reused afterwards; it is stopped on its first
    /// tick, so it acts as a one-shot.
    /// </summary>
    private DispatcherTimer? _autoSwitchTimer;

    /// <summary>
    /// Holds the last successful connection snapshot; it keeps its old value when a fetch fails.
    /// </summary>
    private int _connectionIpCount;

    private bool _disposed;

    /// <summary>
    /// Subscribes to five service events that Dispose later removes, then raises every property
    /// once so bindings start populated.
    /// </summary>
    public DashboardViewModel(AppServices services)
    {

        _services = services;



        TogglePolicyCommand = new AsyncRelayCommand(TogglePolicyAsync);

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);

        EnsurePortsCommand = new RelayCommand(EnsurePorts);

        OpenCollectorCommand = new RelayCommand(() => DialogService.ShowCollector());

        SyncConfigCommand = new AsyncRelayCommand(SyncConfigAsync);

        OpenLogsCommand = new RelayCommand(() => AppEvents.RequestNavigation("logs"));



        _services.DriverStateChanged += OnStateChanged;

        _services.PolicyStateChanged += OnStateChanged;

        _services.StatsChanged += OnStatsChanged;

        _services.Logs.BlocksAppended += OnBlocksAppended;

        _services.Traffic.Updated += OnTrafficUpdated;



        RefreshAll();

        RefreshTraffic();

    }

    /// <summary>
    /// Gates all event-driven refreshes; setting the same value does nothing, true restarts the
    /// one-minute auto-switch timer and false stops it.
    /// </summary>
    public bool IsActive
    {

        get => _isActive;

        set

        {

            if (_isActive == value)

            {

                return;

            }



            _isActive = value;



            if (value)

            {

                StartAutoSwitchTimer();

            }

            else

            {

                StopAutoSwitchTimer();

            }

        }

    }

    public AsyncRelayCommand TogglePolicyCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand EnsurePortsCommand { get; }

    public RelayCommand OpenCollectorCommand { get; }

    public AsyncRelayCommand SyncConfigCommand { get; }

    public RelayCommand OpenLogsCommand { get; }

    // ---------- 防护开关 ----------

    public bool IsPolicyRunning => _services.PolicyEnabled;

    public string PolicyStatusText => IsPolicyRunning ? "防护已启动" : "防护已停止";

    /// <summary>
    /// The driver check comes first, so a stopped driver always shows the start-the-driver hint
    /// even if the policy flag reads as enabled.
    /// </summary>
    public string PolicyStatusHint
    {

        get

        {

            if (!_services.DriverReady)

            {

                return "驱动未运行，启动驱动后可开启防护";

            }



            return IsPolicyRunning

                ? "正在按安全策略拦截未授权访问"

                : "点击开关启动防护，非白名单 IP 将只能访问放行端口";

        }

    }

    public string PolicyActionText => IsPolicyRunning ? "停止防护" : "启动防护";

    // ---------- 驱动（徽章气泡） ----------

    public string DriverValue

    {

        // A null state and a service that is not installed share one label; a running service
        // whose device is unavailable gets its own label.
        get

        {

            var s = _services.DriverState;

            if (s is null || !s.ServiceInstalled)

            {

                return "未安装";

            }



            if (s.Running)

            {

                return s.DeviceAvailable ? "运行中" : "设备异常";

            }



            return "已停止";

        }

    }

    public string DriverKind

    {

        get

        {

            // Unlike DriverValue, this has no device-error kind, so a running driver with an
            // unavailable device still reports running.
            var s = _services.DriverState;

            if (s is null || !s.ServiceInstalled)

            {

                return "missing";

            }



            return s.Running ? "running" : "stopped";

        }

    }

    public string DriverHint

    {

        get

        {

            var s = _services.DriverState;

            if (s is null || !s.ServiceInstalled)

            {

                return "请先在「驱动管理」安装驱动";

            }



            if (s.Running)

            {

                return s.DeviceAvailable ? "服务 BastionFw · 设备可用" : "服务 BastionFw · 设备不可用";

            }



            return "服务已安装，等待启动";

        }

    }

    // ---------- 拦截 ----------

    public string BlockedTotalText

    {

        get

        {

            // The driver's cumulative counter wins whenever a status snapshot exists; the log
            // fallback only covers this session.
            var s = _services.LastStatus;

            if (s.HasValue)

            {

                // N0 formats with the current culture's group separators and no decimals, e.g.
                // 12345 becomes 12,345 under en-US.
                return s.Value.TotalBlocked.ToString("N0");

            }



            // 兜底：无驱动快照时，按会话拦截记录统计（不计类型 5、6）

            var blockCount = _services.Logs.SnapshotBlocks().Count(b => b.Type != 5u && b.Type != 6u);

            return blockCount.ToString("N0");

        }

    }

    public string BlockedHint => _services.LastStatus.HasValue ? "驱动累计拦截" : "当前会话拦截";

    public string BlacklistCountText => _services.Store.BlacklistCount.ToString("N0");

    public string BlacklistHint => "自动拉黑 " + _services.Store.AutoBlacklistCount.ToString("N0") + " 个";

    public string WhitelistCountText => _services.Store.WhitelistCount.ToString("N0");

    public string WhitelistHint => "HTTP 采集 " + CountCollected().ToString("N0") + " 个";

    public string PortCountText => _services.Store.PortCount.ToString("N0");

    public string PortHint => "蜜罐 " + _services.Store.HoneypotCount.ToString() + " 个端口";

    /// <summary>当前连接的 IP 数（最近一次快照）。</summary>
    public string ConnectionIpCountText => _connectionIpCount.ToString("N0");

    /// <summary>
    /// A count of zero shows the click-to-refresh prompt, so an empty snapshot looks the same as
    /// never having fetched one.
    /// </summary>
    public string ConnectionHint => _connectionIpCount > 0 ? "上次快照" : "点击刷新统计";

    public IReadOnlyList<BlockRecord> RecentEvents

    {

        get => _recentEvents;

        private set

        {

            // Raises HasRecentEvents as well, because that property is computed from this list and
            // has no setter of its own.
            _recentEvents = value;

            OnPropertyChanged(nameof(RecentEvents));

            OnPropertyChanged(nameof(HasRecentEvents));

        }

    }

    public bool HasRecentEvents => _recentEvents is { Count: > 0 };

    public string LastUpdateText

    {

        get => _lastUpdateText;

        private set => SetProperty(ref _lastUpdateText, value);

    }

    public bool IsRefreshing

    {

        get => _isRefreshing;

        private set => SetProperty(ref _isRefreshing, value);

    }

    /// <summary>采集器运行状态文本。</summary>
    public string CollectorStatusText

    {

        get

        {

            var c = _services.Collector;

            return c.IsRunning

                ? "采集运行中 · 端口 " + c.Port + " · 已采集 " + c.TotalAccepted + " 个（重复/已在白名单 " + c.TotalDuplicates + " 个）"

                : "采集未启用";

        }

    }

    /// <summary>采集器状态气泡种类。</summary>
    public string CollectorStatusKind => _services.Collector.IsRunning ? "running" : "stopped";

    public IReadOnlyList<TrafficSample> TrafficSamples

    {

        get => _trafficSamples;

        private set

        {

            _trafficSamples = value;

            OnPropertyChanged(nameof(TrafficSamples));

        }

    }

    public bool ShowInbound

    {

        get => _showInbound;

        set => SetProperty(ref _showInbound, value);

    }

    public bool ShowOutbound

    {

        get => _showOutbound;

        set => SetProperty(ref _showOutbound, value);

    }

    public bool ShowBlocked

    {

        get => _showBlocked;

        set => SetProperty(ref _showBlocked, value);

    }

    public string HourBlockedText

    {

        get => _hourBlockedText;

        private set => SetProperty(ref _hourBlockedText, value);

    }

    public string HourBlockedHint

    {

        get => _hourBlockedHint;

        private set => SetProperty(ref _hourBlockedHint, value);

    }

    public string TotalBlockedPacketsText

    {
        get => _totalBlockedPacketsText;

        private set => SetProperty(ref _totalBlockedPacketsText, value);
    }

    /// <summary>实时流量区域的统计说明。</summary>
    public string TrafficCardHint

    {

        get

        {

            // Simulated mode is checked before the driver, so simulated data is labelled as such
            // even when no driver is running.
            if (TrafficMonitor.SimulatedMode)

            {

                return "模拟数据 · 最近 3 分钟 · 每秒采样";

            }



            if (!_services.Traffic.GetSnapshot().DriverAvailable)

            {

                return "驱动未运行 · 包速为 0";

            }



            return "最近 3 分钟 · 每秒采样";

        }

    }

    private void OnTrafficUpdated()

    {

        // Skips posting to the UI thread at all while the page is hidden; RefreshTraffic checks
        // IsActive again because it may change before the post runs.
        if (!IsActive)

        {

            return;

        }



        UiThread.Post(RefreshTraffic);

    }

    private void RefreshTraffic()

    {

        try

        {

            // Returns before incrementing the tick, so hidden periods do not change which calls
            // reload history.
            if (!IsActive)

            {

                return;

            }



            var snapshot = _services.Traffic.GetSnapshot();

            _trafficTick++;

            // Halves the cost of copying the history: ticks 1, 3 and 5 reload it, ticks 2 and 4
            // reuse the previous samples. The test still alternates after the counter wraps
            // negative, since -1 & 1 is 1 and int.MinValue & 1 is 0.
            if ((_trafficTick & 1) == 1)

            {

                TrafficSamples = _services.Traffic.GetHistory();

            }

            HourBlockedText = snapshot.HourBlockedPackets.ToString("N0");
            // Minutes since the top of the hour in local time, e.g. 14:37 gives 37.
            var minutesPassed = DateTime.Now.Minute;
            HourBlockedHint = "整点自动归零 · 本小时已过 " + minutesPassed + " 分钟";
            TotalBlockedPacketsText = "累计拦截包数 " + snapshot.TotalBlockedPackets.ToString("N0") + " 包";

            OnPropertyChanged(nameof(TrafficCardHint));

        }

        catch (Exception ex)

        {

            // Failures are only logged, so the page keeps the previous traffic values rather than
            // throwing from a UI callback.
            LogFile.Write("刷新实时流量失败: " + ex.Message);

        }

    }

    private int CountCollected()

    {

        try

        {

            // Counts whitelist entries whose Source is 1; any exception yields 0 so the hint
            // binding never fails.
            return _services.Store.SnapshotWhitelist().Count(r => r.Source == 1u);

        }

        catch

        {

            return 0;

        }

    }

    public void OnNavigatedTo()

    {

        RefreshAll();

        // Started without awaiting so navigation returns immediately; the method catches and logs
        // its own exceptions.
        RefreshStatsOnEnterAsync();

        StartAutoSwitchTimer();

    }

    private async Task RefreshStatsOnEnterAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so the property
            // notifications and RefreshAll that follow run there.
            await _services.RefreshStatusOnlyAsync().ConfigureAwait(true);
            await UpdateConnectionCountAsync().ConfigureAwait(true);
            RefreshAll();
            LastUpdateText = "最后更新 " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (Exception ex)
        {
            LogFile.Write("进入仪表盘刷新统计失败: " + ex.Message);
        }
    }

    public async Task RefreshAsync()

    {

        // A second click while a refresh is running returns at once instead of overlapping driver
        // queries.
        if (IsRefreshing)

        {

            return;

        }



        IsRefreshing = true;

        try

        {

            // Unlike the on-enter path, this refreshes the full driver state, and errors from it
            // surface as an error toast instead of a log line.
            await _services.RefreshDriverStateAsync().ConfigureAwait(true);

            await UpdateConnectionCountAsync().ConfigureAwait(true);

            RefreshAll();

            LastUpdateText = "最后更新 " + DateTime.Now.ToString("HH:mm:ss");

            ToastService.Info("统计数据已刷新。");

        }

        catch (Exception ex)

        {

            ToastService.Error("刷新失败：" + ex.Message);

        }

        finally

        {

            IsRefreshing = false;

        }

    }

    private async Task UpdateConnectionCountAsync()

    {

        try

        {

            // Errors are logged here rather than rethrown, so a failed connection count never
            // aborts RefreshAsync or the on-enter refresh.
            var snapshot = await _services.Connections.GetSnapshotAsync().ConfigureAwait(true);

            _connectionIpCount = snapshot.IpCount;

            OnPropertyChanged(nameof(ConnectionIpCountText));

            OnPropertyChanged(nameof(ConnectionHint));

        }

        catch (Exception ex)

        {

            LogFile.Write("统计连接数失败: " + ex.Message);

        }

    }

    /// <summary>
    /// Re-raises every computed property so the bindings re-read the services, then rebuilds recent
    /// events and traffic.
    /// </summary>
    private void RefreshAll()

    {

        OnPropertyChanged(nameof(IsPolicyRunning));

        OnPropertyChanged(nameof(PolicyStatusText));

        OnPropertyChanged(nameof(PolicyStatusHint));

        OnPropertyChanged(nameof(PolicyActionText));

        OnPropertyChanged(nameof(DriverValue));

        OnPropertyChanged(nameof(DriverKind));

        OnPropertyChanged(nameof(DriverHint));

        OnPropertyChanged(nameof(BlockedTotalText));

        OnPropertyChanged(nameof(BlockedHint));

        OnPropertyChanged(nameof(BlacklistCountText));

        OnPropertyChanged(nameof(BlacklistHint));

        OnPropertyChanged(nameof(WhitelistCountText));

        OnPropertyChanged(nameof(WhitelistHint));

        OnPropertyChanged(nameof(PortCountText));

        OnPropertyChanged(nameof(PortHint));

        OnPropertyChanged(nameof(CollectorStatusText));

        OnPropertyChanged(nameof(CollectorStatusKind));

        RefreshRecentEvents();

        RefreshTraffic();

    }

    private void RefreshRecentEvents()

    {

        try

        {

            // 从最新往回扫，按攻击 IP 去重，最多保留 20 个不同 IP（避免单一攻击源占满）
            var all = _services.Logs.SnapshotBlocks();
            var list = new List<BlockRecord>(20);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walks the block log from newest to oldest and stops once 20 distinct IPs are kept,
            // so each IP appears once, at its latest record. E.g. a log of A, B, A, C, oldest
            // first, yields C, A, B.
            for (var i = all.Count - 1; i >= 0 && list.Count < 20; i--)
            {
                var record = all[i];
                // IPs compare case-insensitively, and null IPs map to the empty string, so all
                // records without an IP share one slot.
                if (seen.Add(record.Ip ?? string.Empty))
                {
                    list.Add(record);
                }
            }

            RecentEvents = list;

        }

        catch (Exception ex)

        {

            LogFile.Write("刷新最近拦截事件失败: " + ex.Message);

        }

    }

    private async Task TogglePolicyAsync()

    {

        // Without a running driver the toggle warns, navigates to the driver page and leaves the
        // policy unchanged.
        if (!_services.DriverReady)

        {

            ToastService.Warning("驱动未运行，请先在「驱动管理」启动驱动。");

            AppEvents.RequestNavigation("driver");

            return;

        }



        // 关闭防护前确认 —— 防止误开关
        if (_services.PolicyEnabled
            && !DialogService.Confirm("停止防护",
                   "停止防护后，所有 IP 均可访问本机端口，白名单 / 放行端口限制将失效。\n已建立的连接不受影响。\n\n确定要停止防护吗？",
                   "停止防护", true, "取消"))
        {

            return;

        }



        // Flips the current flag, then re-raises all properties so the switch and its texts show
        // the new state.
        await _services.SetPolicyEnabledAsync(!_services.PolicyEnabled).ConfigureAwait(true);

        RefreshAll();

    }

    private void EnsurePorts()

    {

        // RefreshAll afterwards updates the port and honeypot counts this may change.
        _services.EnsureRecommendedPorts();

        RefreshAll();

    }

    private async Task SyncConfigAsync()

    {

        if (!_services.DriverReady)

        {

            ToastService.Warning("驱动未运行，无法同步配置。");

            return;

        }



        // The sync outcome reaches the user only through the result's message, as a success or an
        // error toast.
        var result = await _services.SyncAllAsync().ConfigureAwait(true);

        if (result.Success)

        {

            ToastService.Success(result.Message);

        }

        else

        {

            ToastService.Error(result.Message);

        }

    }

    private void OnStateChanged()

    {

        RequestRefreshAll();

    }

    private void OnStatsChanged()

    {

        RequestRefreshAll();

    }

    /// <summary>
    /// The appended records are ignored; the handler only posts a debounced rebuild of the whole
    /// recent list to the UI thread.
    /// </summary>
    private void OnBlocksAppended(IReadOnlyList<BlockRecord> appended)

    {

        UiThread.Post(RequestRefreshRecent);

    }

    private void RequestRefreshAll()

    {

        if (!IsActive)

        {

            return;

        }



        // Coalesces bursts: the first event arms a 500 ms timer and later events are dropped until
        // it fires, so five events in 200 ms cause one RefreshAll.
        if (_refreshQueued)

        {

            return;

        }



        _refreshQueued = true;

        var timer = new DispatcherTimer

        {

            Interval = TimeSpan.FromMilliseconds(500)

        };

        timer.Tick += (_, _) =>

        {

            // Stopping inside Tick makes the timer fire once; the flag is cleared before
            // refreshing so events arriving during the refresh can arm a new timer.
            timer.Stop();

            _refreshQueued = false;



            // The page may have been hidden during the 500 ms wait, in which case the queued
            // refresh is discarded.
            if (IsActive)

            {

                RefreshAll();

            }

        };

        timer.Start();

    }

    private void RequestRefreshRecent()

    {

        if (!IsActive)

        {

            return;

        }



        if (_recentQueued)

        {

            return;

        }



        // Same 500 ms coalescing as RequestRefreshAll, with its own flag so block bursts do not
        // hold back state refreshes.
        _recentQueued = true;

        var timer = new DispatcherTimer

        {

            Interval = TimeSpan.FromMilliseconds(500)

        };

        timer.Tick += (_, _) =>

        {

            timer.Stop();

            _recentQueued = false;



            if (IsActive)

            {

                RefreshRecentEvents();

            }

        };

        timer.Start();

    }

    private void StartAutoSwitchTimer()

    {

        try

        {

            // The Tick handler is attached only when the timer is first created, so repeated
            // starts never attach it twice.
            if (_autoSwitchTimer is null)

            {

                _autoSwitchTimer = new DispatcherTimer

                {

                    Interval = TimeSpan.FromMinutes(1)

                };

                _autoSwitchTimer.Tick += OnAutoSwitchTick;

            }



            // Stop then Start resets the countdown, so each navigation or reactivation grants a
            // full minute before the switch.
            _autoSwitchTimer.Stop();

            _autoSwitchTimer.Start();

        }

        catch (Exception ex)

        {

            LogFile.Write("启动仪表盘自动切换计时器失败: " + ex.Message);

        }

    }

    private void StopAutoSwitchTimer()

    {

        try

        {

            if (_autoSwitchTimer is not null)

            {

                _autoSwitchTimer.Stop();

            }

        }

        catch

        {

        }

    }

    private void OnAutoSwitchTick(object? sender, EventArgs e)

    {

        try

        {

            if (_autoSwitchTimer is not null)

            {

                // Stopped first so the switch happens at most once per start, even if the page
                // stays active.
                _autoSwitchTimer.Stop();

            }



            // A page hidden before the minute elapsed is not navigated away from.
            if (!IsActive)

            {

                return;

            }



            AppEvents.RequestNavigation("ports");

            ToastService.Warning("由于仪表盘页功耗较高，现自动切换到放行端口页。");

        }

        catch (Exception ex)

        {

            LogFile.Write("仪表盘自动切换页面失败: " + ex.Message);

        }

    }

    public void Dispose()

    {

        // Repeated calls return early, so the five event handlers are detached only once.
        if (_disposed)

        {

            return;

        }



        _disposed = true;

        _services.DriverStateChanged -= OnStateChanged;

        _services.PolicyStateChanged -= OnStateChanged;

        _services.StatsChanged -= OnStatsChanged;

        _services.Logs.BlocksAppended -= OnBlocksAppended;

        _services.Traffic.Updated -= OnTrafficUpdated;

        StopAutoSwitchTimer();

    }

}
