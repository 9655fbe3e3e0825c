/*
 * Acts as the single hub that builds the configuration store, logs, driver service, event pump,
 * HTTP collector and helper services, wires their events together, and turns UI requests into
 * driver operations. InitializeAsync loads settings and logs, probes the driver, and in normal
 * mode pushes the full configuration and starts the event pump; read-only mode only probes and
 * reads. Full syncs, policy pushes, incremental list and port pushes and protected-address pushes
 * all wait on one single-slot semaphore, so they reach the driver one at a time. Store change
 * events, event-pump batches and system network changes lead to background pushes or blacklist
 * updates, and state changes reach UI subscribers through the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Bastion.Firewall;
using BastionFirewall.Helpers;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>
/// 应用服务聚合入口（单例），负责把各个服务串联起来。
/// UI 只能通过该类访问业务能力，避免直接操作底层细节。
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// Stays null until Create runs; the constructor is private, so Create is the only way to get
    /// an instance.
    /// </summary>
    public static AppServices? Current { get; private set; }

    // 只读浏览开关：不下发驱动、不覆盖本机配置
    public static bool ReadOnlyMode { get; set; }

    /// <summary>
    /// Returns the existing instance when one was already created, so the constructor's event
    /// subscriptions are not repeated on later calls.
    /// </summary>
    public static AppServices Create()
    {
        if (Current == null)
            Current = new AppServices();
        return Current;
    }

    /// <summary>
    /// Each service is built once in the constructor and never replaced; EventPump and
    /// TrafficMonitor are given the same DriverService instance, and HttpCollector is given the
    /// Store.
    /// </summary>
    public ConfigStore Store { get; }
    public LogStore Logs { get; }
    public DriverService Driver { get; }
    public EventPump Events { get; }
    public HttpCollector Collector { get; }
    public ConnectionService Connections { get; }
    public LicenseService License { get; }
    public UpdateService Updater { get; }
    public TrafficMonitor Traffic { get; }

    /// <summary>
    /// Null whenever the last driver refresh found the driver not running; otherwise it holds the
    /// most recent status query.
    /// </summary>
    public BastionStatus? LastStatus { get; private set; }
    /// <summary>
    /// Starts as a default instance so DriverReady can be evaluated before the first refresh; it is
    /// replaced only inside RefreshDriverStateAsync.
    /// </summary>
    public DriverStateInfo DriverState { get; private set; } = new();
    public bool IsInitialized => _initialized;
    /// <summary>
    /// In-memory view of the driver's master switch; the start, stop and initialization paths copy
    /// it into Settings.PolicyEnabled after a driver push.
    /// </summary>
    public bool PolicyEnabled { get; private set; }
    public DateTime? LastSyncTime { get; private set; }
    public string? LastSyncMessage { get; private set; }

    // 驱动服务已安装、正在运行且设备可用
    public bool DriverReady
    {
        get
        {
            // All three flags must hold; a service that is installed and running but has
            // DeviceAvailable false counts as not ready, and every push path then refuses or
            // returns early.
            var s = DriverState;
            return s != null && s.ServiceInstalled && s.Running && s.DeviceAvailable;
        }
    }

    /// <summary>
    /// Raised through RaiseOnUi, so subscribers run on the UI thread whenever a WPF Application
    /// with a dispatcher exists.
    /// </summary>
    public event Action? DriverStateChanged;
    public event Action? PolicyStateChanged;
    public event Action? StatsChanged;
    public event Action? SyncCompleted;

    /// <summary>当驱动自动拉黑成功时触发（参数为被封禁的 IP 文本）。
    /// UI 层订阅后可用于刷新首页列表。</summary>
    public event Action<string>? AutoBlacklistAdded;

    private readonly SemaphoreSlim _ioGate = new(1, 1);   // 串行化与驱动的 IOCTL，避免竞态
    /// <summary>
    /// Taken only when DriverState is assigned; readers such as DriverReady read the property
    /// without it.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Volatile because HandleNetworkChange reads it from a thread-pool task while initialization
    /// sets it on the caller's thread.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Makes Shutdown run once and lets pending network-change tasks return early after shutdown.
    /// </summary>
    private bool _shutdown;

    /// <summary>
    /// Builds the services and then subscribes to store, pump and collector events, so incremental
    /// driver pushes start as soon as the store raises changes.
    /// </summary>
    private AppServices()
    {
        Store = new ConfigStore();
        Logs = new LogStore();
        Driver = new DriverService();
        Events = new EventPump(Driver, Logs);
        Collector = new HttpCollector(Store);
        Connections = new ConnectionService();
        Traffic = new TrafficMonitor(Driver);
        Updater = new UpdateService();
        License = new LicenseService();

        Store.IpListChanged += OnIpListChanged;
        Store.PortsChanged += OnPortsChanged;
        Events.EventsAvailable += OnEventsAvailable;
        Events.PollFailed += OnPumpFailed;
        // Collected IPs are only written to the operation log here; this handler makes no driver
        // call.
        Collector.IpCollected += ip =>
        {
            Logs.AppendOperation("HTTP采集", ip, "已加入白名单");
        };
        // A collector status change is surfaced to the UI as a general statistics refresh.
        Collector.StatusChanged += () => RaiseOnUi(StatsChanged);

        // 订阅系统网络地址/可用性变化：网卡或 IP 一旦变化，本机受保护地址集合即刻重推。
        try
        {
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch (Exception ex)
        {
            // A failed subscription is logged and otherwise ignored, so the app keeps running
            // without automatic re-push on address changes.
            LogFile.Write("订阅网络地址变化失败: " + ex.Message);
        }
    }

    /// <summary>初始化：加载配置、拉起驱动状态检测、恢复同步与策略。</summary>
    public async Task<OperationResult> InitializeAsync()
    {
        // _initialized is set only on the two success paths, so after an exception a later call
        // runs the whole sequence again.
        if (_initialized)
            return OperationResult.Ok("已初始化。");

        var messages = new List<string>();
        try
        {
            // Loading runs on a thread-pool thread; ConfigureAwait(true) brings the rest of the
            // method back to the caller's context.
            await Task.Run(() => Store.Load()).ConfigureAwait(true);
            await Logs.LoadTailAsync().ConfigureAwait(true);
            // A load warning does not stop initialization; it is added to the result message and
            // written to the operation log.
            if (!string.IsNullOrEmpty(Store.LoadWarning))
            {
                messages.Add(Store.LoadWarning!);
                Logs.AppendOperation("加载配置", "数据目录", Store.LoadWarning!);
            }

            // ===== 只读浏览模式：只探测状态、显示 UI，不同步/下发 =====
            if (ReadOnlyMode)
            {
                // Read-only path: the driver configuration is read once only when ready; if
                // TryExecute fails, PolicyEnabled stays false.
                await RefreshDriverStateAsync().ConfigureAwait(true);
                PolicyEnabled = false;
                if (DriverReady)
                {
                    // 只读读取一次驱动实际配置，用于 UI 状态展示，不写驱动
                    if (Driver.TryExecute(c => c.GetConfig(), out var config, out _)) PolicyEnabled = config.PolicyEnabled == 1;
                }
                _initialized = true;
                messages.Add("只读浏览模式：不同步驱动配置，不启动事件轮询");
                RaiseOnUi(PolicyStateChanged);
                RaiseOnUi(StatsChanged);
                RaiseOnUi(SyncCompleted);
                return OperationResult.Ok(string.Join("；", messages));
            }

            // ===== 正常模式 =====
            if (Store.Settings.AutoEnsureRecommendedPorts)
            {
                // When every recommended port is already present, added is empty and nothing is
                // logged or reported.
                Store.EnsureRecommendedPorts(out var added);
                if (added.Count > 0)
                {
                    Logs.AppendOperation("自动放行推荐端口", string.Join(", ", added), "已添加");
                    messages.Add($"已自动放行推荐端口：{string.Join(", ", added)}");
                }
            }
            if (Store.Settings.AutoWhitelistLocalIps)
            {
                // Only non-null results from AddSingleIp are counted, while the log line names
                // every local address, so the text can list more addresses than the count.
                var locals = SystemInfo.GetLocalWhitelistAddresses();
                int added = 0;
                foreach (var ip in locals)
                {
                    if (Store.AddSingleIp(1u, ip, 5u) != null)
                        added++;
                }
                if (added > 0)
                {
                    Logs.AppendOperation("本机IP加入白名单", string.Join(", ", locals), $"新增 {added} 个");
                    messages.Add($"已将本机 IP 加入白名单（{added} 个）");
                }
            }

            // The driver is probed after the store changes above, so a following full sync
            // includes them.
            await RefreshDriverStateAsync().ConfigureAwait(true);
            if (DriverReady)
            {
                // All three conditions must hold; for example, a saved PolicyEnabled of true with
                // AutoRestorePolicy false gives false, and the write-back below then stores false.
                bool desiredPolicy = Store.Settings.PolicyEnabled && Store.Settings.AutoRestorePolicy && License.AllowProtection;
                // 先记录期望状态，再全量推送
                PolicyEnabled = desiredPolicy;
                // SyncAllAsync builds the driver config from PolicyEnabled, which is why the
                // desired value is assigned before this call.
                var syncRes = await SyncAllAsync().ConfigureAwait(true);
                // On failure the switch is reported as off and the event pump is not started.
                if (!syncRes.Success)
                {
                    // The driver was not configured, so protection is not running.
                    PolicyEnabled = false;
                    messages.Add(syncRes.Message);
                }
                else
                {
                    // The event pump starts only after a successful full sync.
                    Events.Start();
                    PolicyEnabled = desiredPolicy;
                    messages.Add(desiredPolicy
                        ? "已恢复上次防护状态：防护运行中"
                        : "防护策略处于停止状态");
                }
                // 保证本地配置与驱动一致
                if (Store.Settings.PolicyEnabled != PolicyEnabled)
                {
                    // Writes back the state that is actually running, so the next startup restores
                    // that state rather than the old saved one.
                    Store.UpdateSettings(c => c.PolicyEnabled = PolicyEnabled, false);
                }
            }
            else
            {
                PolicyEnabled = false;   // 驱动未运行时强制标记为停止
                // Only this branch raises PolicyStateChanged during normal initialization; the
                // ready branch ends with the StatsChanged and SyncCompleted raised below.
                RaiseOnUi(PolicyStateChanged);
            }

            // 采集启用时启动采集
            if (Store.Settings.Collector.Enabled)
            {
                // Started without persisting or toasting because the setting is already enabled; a
                // failure only adds its message and does not abort initialization.
                var col = await StartCollectorAsync(false, false).ConfigureAwait(true);
                messages.Add(col.Message);
            }

            _initialized = true;
            RaiseOnUi(StatsChanged);
            RaiseOnUi(SyncCompleted);
            // Blank messages are dropped before joining; for example, "A", "" and "B" become
            // "A；B".
            return OperationResult.Ok(string.Join("；", messages.Where(m => !string.IsNullOrWhiteSpace(m))));
        }
        catch (Exception ex)
        {
            // Any exception leaves _initialized false and is returned as a failed result instead
            // of propagating to the UI.
            LogFile.Write("初始化失败: " + ex);
            return OperationResult.Fail("初始化失败：" + ex.Message);
        }
    }

    /// <summary>刷新驱动状态（服务是否安装/是否运行/设备是否可用/版本）。</summary>
    public async Task<DriverStateInfo> RefreshDriverStateAsync()
    {
        DriverStateInfo state;
        try
        {
            // A throwing query becomes a state object carrying only ErrorMessage, so callers
            // receive a state instead of an exception.
            state = await Driver.QueryStateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            state = new DriverStateInfo { ErrorMessage = ex.Message };
        }

        lock (_stateGate) DriverState = state;
        // 实时流量监测：仅在“运行中 / 演示态”下采样。
        if (state.Running || TrafficMonitor.SimulatedMode) Traffic.Start();
        else Traffic.Stop();
        // A running driver only refreshes the status here; the event pump is stopped on the other
        // branch but never started by this method.
        if (state.Running)
        {
            LastStatus = await Driver.GetStatusAsync().ConfigureAwait(true);
        }
        else
        {
            LastStatus = null;
            Events.Stop();
        }
        // Both events are raised on every refresh, even when the state did not change.
        RaiseOnUi(DriverStateChanged);
        RaiseOnUi(StatsChanged);
        return state;
    }

    /// <summary>轻量刷新统计（驱动运行中才查）。</summary>
    public async Task RefreshStatusOnlyAsync()
    {
        // Uses the last known DriverState without querying the driver, and raises nothing when it
        // is not running.
        if (!DriverState.Running) return;
        LastStatus = await Driver.GetStatusAsync().ConfigureAwait(true);
        RaiseOnUi(StatsChanged);
    }

    /// <summary>全量推送：把三张名单 + 端口 + 总开关推到驱动。</summary>
    public async Task<OperationResult> SyncAllAsync()
    {
        // 只读浏览模式：绝不下发任何东西，避免覆盖用户本机配置
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许修改驱动配置。");
        // The read-only check happens before the gate, but readiness is checked after acquiring
        // it, so it reflects the state at the moment the push starts.
        await _ioGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!DriverReady)
            {
                var fail = OperationResult.Fail("驱动未运行或设备不可用，无法同步配置。");
                LastSyncMessage = fail.Message;
                return fail;
            }

            // Snapshots are taken while the gate is held; store edits made during the push queue
            // their incremental pushes behind the same gate.
            var whitelist = Store.SnapshotWhitelist();
            var blacklist = Store.SnapshotBlacklist();
            var ports = Store.SnapshotPorts();
            var hp = Store.SnapshotHoneypots();
            var cfg = Store.Settings.Policy.ToBastionConfig(PolicyEnabled);

            // Protected addresses are rebuilt from current system addresses on every full sync.
            var protectedKeys = BuildProtectedKeysForDriver();
            // Driver events that arrive during the batched sync go to HandleResidualEvents, so
            // they are logged and checked for auto-blacklisting.
            var res = await Driver.SyncAllAsync(cfg, protectedKeys, whitelist, blacklist, ports, hp,
                    residualHandler: HandleResidualEvents)
                .ConfigureAwait(true);

            LastSyncTime = DateTime.Now;
            LastSyncMessage = res.Message;
            if (res.Success)
            {
                string detail = $"白名单 {whitelist.Length} / 黑名单 {blacklist.Length} / 端口 {ports.Length}";
                // 驱动返回的不是默认成功提示时，把它附在计数之后
                if (!string.Equals(res.Message, "配置已同步到驱动。", StringComparison.Ordinal))
                    detail += "；" + res.Message;
                Logs.AppendOperation("同步配置", "驱动全量同步", detail);
                // RefreshStatusOnlyAsync does not wait on _ioGate, so calling it while the gate is
                // held here does not deadlock the non-reentrant semaphore.
                await RefreshStatusOnlyAsync().ConfigureAwait(true);
            }
            else
            {
                Logs.AppendOperation("同步配置", "驱动全量同步", res.Message);
            }

            RaiseOnUi(SyncCompleted);
            RaiseOnUi(StatsChanged);
            return res;
        }
        catch (Exception ex)
        {
            // Exceptions become a failed result; the finally block still releases the gate.
            LogFile.Write("全量同步异常: " + ex);
            return OperationResult.Fail("同步配置失败：" + ex.Message);
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>分批同步期间由 DriverService 回调的驱动事件处理器：
    /// 写入拦截日志并处理自动拉黑。</summary>
    private void HandleResidualEvents(IReadOnlyList<BastionEvent> events)
    {
        // Unlike OnEventsAvailable, this path writes the block log itself before handling
        // auto-blacklisting.
        if (events == null || events.Count == 0) return;
        Logs.AppendBlocks(events);
        ProcessAutoBlacklist(events);
    }

    /// <summary>设置防护总开关（启用时实际下发全量配置 + enabled=1；停用=enabled=0）。</summary>
    public Task<OperationResult> SetPolicyEnabledAsync(bool enabled)
    {
        // false maps to StopPolicyAsync and true maps to StartPolicyAsync.
        if (!enabled) return StopPolicyAsync();
        return StartPolicyAsync();
    }

    public async Task<OperationResult> StartPolicyAsync()
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许修改防护状态。");
        // The license is checked before the driver, so an unlicensed user gets the license prompt
        // even when the driver is down.
        if (!License.CanEnableProtection(out var licenseReason))
        {
            Logs.AppendOperation("启动防护", "授权校验", licenseReason);
            AppEvents.RequestLicensePrompt();
            return OperationResult.Fail(licenseReason);
        }
        if (!DriverReady)
        {
            var fail = OperationResult.Fail("驱动未运行或设备不可用，请先在「驱动管理」启动驱动。");
            Logs.AppendOperation("启动防护", "防护策略", fail.Message);
            ToastService.Warning(fail.Message);
            return fail;
        }

        // The gate is taken only after the quick refusals, so those refusals never wait for a
        // running sync.
        await _ioGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // 先把最新本机 IP 集合推给驱动，保证启动防护后本机/局域网地址不被拦截。
            await PushProtectedBeforePolicyAsync().ConfigureAwait(true);

            var cfg = Store.Settings.Policy.ToBastionConfig(true);
            // Only the policy config, with enabled set, is pushed; lists and ports rely on earlier
            // full or incremental syncs.
            var res = await Driver.PushConfigAsync(cfg).ConfigureAwait(true);
            // On failure PolicyEnabled and the saved setting stay unchanged; a failed
            // protected-address push above was only logged and did not stop this step.
            if (!res.Success)
            {
                Logs.AppendOperation("启动防护", "防护策略", res.Message);
                ToastService.Error(res.Message);
                return res;
            }

            PolicyEnabled = true;
            Store.UpdateSettings(c => c.PolicyEnabled = true, false);
            // 启动事件泵
            if (!Events.IsRunning) Events.Start();
            // Status is queried directly while the gate is held, so the UI sees the new counters
            // after the switch.
            LastStatus = await Driver.GetStatusAsync().ConfigureAwait(true);
            Logs.AppendOperation("启动防护", "防护策略", "成功");
            RaiseOnUi(PolicyStateChanged);
            RaiseOnUi(StatsChanged);
            ToastService.Success("防护已启动，策略已生效。");
            return OperationResult.Ok("防护已启动。");
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public async Task<OperationResult> StopPolicyAsync()
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许修改防护状态。");
        if (!DriverReady)
        {
            var fail = OperationResult.Fail("驱动未运行或设备不可用，无需停止策略。");
            ToastService.Warning(fail.Message);
            return fail;
        }

        await _ioGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Stopping pushes the same policy config with the switch off; the protected-address
            // set is not pushed again here.
            var cfg = Store.Settings.Policy.ToBastionConfig(false);
            var res = await Driver.PushConfigAsync(cfg).ConfigureAwait(true);
            if (!res.Success)
            {
                Logs.AppendOperation("停止防护", "防护策略", res.Message);
                ToastService.Error(res.Message);
                return res;
            }

            PolicyEnabled = false;
            Store.UpdateSettings(c => c.PolicyEnabled = false, false);
            // 停用时仍保留事件泵
            LastStatus = await Driver.GetStatusAsync().ConfigureAwait(true);
            Logs.AppendOperation("停止防护", "防护策略", "成功（已建立连接不受影响）");
            RaiseOnUi(PolicyStateChanged);
            RaiseOnUi(StatsChanged);
            ToastService.Success("防护已停止，已建立的连接不受影响。");
            return OperationResult.Ok("防护已停止。");
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>应用并下发一份安全策略（持久化 + 推驱动）。</summary>
    public async Task<OperationResult> ApplyPolicyAsync(SecurityPolicy policy)
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许修改安全策略。");

        if (policy == null) return OperationResult.Fail("策略不能为空。");
        // The policy is saved before the driver check, so it is kept even when the driver is not
        // ready and is applied by the next sync.
        Store.UpdateSettings(c => c.Policy = policy.Clone(), true);

        if (!DriverReady)
        {
            Logs.AppendOperation("应用安全策略", "驱动未运行", "已保存，驱动启动后生效");
            ToastService.Info("安全策略已保存，驱动运行后将自动生效。");
            return OperationResult.Ok("安全策略已保存。");
        }

        await _ioGate.WaitAsync().ConfigureAwait(true);
        try
        {
            await PushProtectedBeforePolicyAsync().ConfigureAwait(true);

            // The current PolicyEnabled is reused, so applying a policy never changes the master
            // switch.
            var cfg = Store.Settings.Policy.ToBastionConfig(PolicyEnabled);
            var res = await Driver.PushConfigAsync(cfg).ConfigureAwait(true);
            if (res.Success)
            {
                LastStatus = await Driver.GetStatusAsync().ConfigureAwait(true);
                Logs.AppendOperation("应用安全策略", "限制/开关配置", "下发成功");
                ToastService.Success("安全策略已应用。");
                RaiseOnUi(StatsChanged);
            }
            else
            {
                Logs.AppendOperation("应用安全策略", "限制/开关配置", res.Message);
                ToastService.Error(res.Message);
            }
            return res;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public async Task<OperationResult> InstallDriverAsync(string sysPath, bool autoStart)
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许安装驱动。");

        // Install runs on a thread-pool thread; the driver state is refreshed whether it succeeds
        // or fails.
        var res = await Task.Run(() => Driver.Install(sysPath, autoStart)).ConfigureAwait(true);
        Logs.AppendOperation("安装驱动", sysPath, res.Message);
        if (res.Success) ToastService.Success(res.Message);
        else ToastService.Error(res.Message);
        await RefreshDriverStateAsync().ConfigureAwait(true);
        return res;
    }

    public async Task<OperationResult> StartDriverAsync()
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许启动驱动。");

        var res = await Task.Run(() => Driver.Start()).ConfigureAwait(true);
        Logs.AppendOperation("启动驱动", "BastionFw", res.Message);
        if (!res.Success)
        {
            ToastService.Error(res.Message);
            await RefreshDriverStateAsync().ConfigureAwait(true);
            return res;
        }

        // After a successful start, the refresh decides whether the device is ready; only then
        // does a full sync run and the event pump start.
        await RefreshDriverStateAsync().ConfigureAwait(true);
        if (DriverReady)
        {
            var sync = await SyncAllAsync().ConfigureAwait(true);
            // A failed sync only shows a warning; the event pump is started anyway.
            if (!sync.Success) ToastService.Warning(sync.Message);
            Events.Start();
            ToastService.Success(res.Message);
        }
        else
        {
            ToastService.Warning(res.Message);
        }
        return res;
    }

    public async Task<OperationResult> StopDriverAsync()
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许停止驱动。");

        // The event pump stops before the stop request and stays stopped even if the stop fails.
        Events.Stop();
        var res = await Task.Run(() => Driver.Stop()).ConfigureAwait(true);
        Logs.AppendOperation("停止驱动", "BastionFw", res.Message);
        if (res.Success)
        {
            PolicyEnabled = false;
            Store.UpdateSettings(c => c.PolicyEnabled = false, false);
            ToastService.Success(res.Message);
            RaiseOnUi(PolicyStateChanged);
        }
        else ToastService.Error(res.Message);
        await RefreshDriverStateAsync().ConfigureAwait(true);
        return res;
    }

    public async Task<OperationResult> UninstallDriverAsync()
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许卸载驱动。");

        // As with stopping, the pump is halted first and policy state is cleared only when the
        // uninstall succeeds.
        Events.Stop();
        var res = await Task.Run(() => Driver.Uninstall()).ConfigureAwait(true);
        Logs.AppendOperation("卸载驱动", "BastionFw", res.Message);
        if (res.Success)
        {
            PolicyEnabled = false;
            Store.UpdateSettings(c => c.PolicyEnabled = false, false);
            // 驱动卸载后删除采集端口的 Windows 防火墙放行规则，避免残留规则。
            HttpCollector.RemoveWindowsFirewallRule();
            ToastService.Success(res.Message);
            RaiseOnUi(PolicyStateChanged);
        }
        else ToastService.Error(res.Message);
        await RefreshDriverStateAsync().ConfigureAwait(true);
        return res;
    }

    public OperationResult EnsureRecommendedPorts()
    {
        // Makes no driver call itself; when nothing is added, it reports success with an info
        // toast.
        Store.EnsureRecommendedPorts(out var added);
        if (added.Count == 0)
        {
            ToastService.Info("推荐端口（RDP / 80 / 443）已全部放行。");
            return OperationResult.Ok("推荐端口已全部放行。");
        }
        var msg = $"已添加推荐端口：{string.Join(", ", added)}";
        Logs.AppendOperation("恢复推荐端口", string.Join(", ", added), "成功");
        ToastService.Success(msg);
        return OperationResult.Ok(msg);
    }

    public async Task<OperationResult> StartCollectorAsync(bool persistEnabled, bool notify)
    {
        var cfg = Store.Settings.Collector;
        // Port allowance and the Windows firewall rule are handled only after the listener has
        // started successfully.
        var res = await Collector.StartAsync(
            cfg.Port, cfg.Token, cfg.ApiToken, cfg.TrustXForwardedFor, cfg.PublicOnly).ConfigureAwait(true);
        if (!res.Success)
        {
            Logs.AppendOperation("启动HTTP采集", $"端口 {cfg.Port}", res.Message);
            if (notify) ToastService.Error(res.Message);
            return res;
        }

        // 采集端口放行：若采集端口不在驱动放行端口里，驱动会拦截访问该端口的连接，
        // 所以启动采集时先确保端口已在放行端口中。
        try
        {
            // If the collector port is missing from the allowed ports, it is added with the "auto"
            // tag; errors in this block are only logged and do not change the returned result.
            var hasPort = Store.SnapshotPorts().Any(p => p.Port == cfg.Port);
            if (!hasPort)
            {
                Store.AddPorts(new[] { cfg.Port.ToString() }, "auto");
                Logs.AppendOperation("采集端口放行", $"TCP {cfg.Port}", "已加入放行端口");
            }

            // 额外：为采集端口创建 Windows 防火墙入站规则
            var fwMsg = HttpCollector.EnsureWindowsFirewallRule(cfg.Port);
            LogFile.Write("采集端口防火墙规则: " + fwMsg);
        }
        catch (Exception ex)
        {
            LogFile.Write("采集端口放行处理失败: " + ex.Message);
        }

        // Enabled is saved only after a successful start and only when the caller asks for it.
        if (persistEnabled)
        {
            Store.UpdateSettings(c => c.Collector.Enabled = true, false);
        }
        Logs.AppendOperation("启动HTTP采集", $"端口 {cfg.Port}", "成功");
        if (notify) ToastService.Success($"HTTP 白名单采集已启动，端口 {cfg.Port}。");
        RaiseOnUi(StatsChanged);
        return res;
    }

    public async Task<OperationResult> StopCollectorAsync(bool persistEnabled, bool notify)
    {
        // Always returns success; the saved Enabled flag changes only when persistEnabled is true.
        Collector.Stop();
        if (persistEnabled)
        {
            Store.UpdateSettings(c => c.Collector.Enabled = false, false);
        }
        Logs.AppendOperation("停止HTTP采集", "端口 " + Collector.Port, "已停止");
        if (notify) ToastService.Info("HTTP 白名单采集已停止。");
        await Task.CompletedTask.ConfigureAwait(true);
        RaiseOnUi(StatsChanged);
        return OperationResult.Ok("HTTP 白名单采集已停止。");
    }

    public async Task<OperationResult> ApplyCollectorConfigAsync(CollectorConfig newConfig, bool startNow)
    {
        if (newConfig == null) return OperationResult.Fail("采集配置无效。");
        // The new config is always saved; a running collector is restarted even when startNow is
        // false, so a port change takes effect at once and Enabled is saved as true.
        var cfg = newConfig.Clone();
        Store.UpdateSettings(c => c.Collector = cfg, false);
        if (startNow || Collector.IsRunning)
        {
            if (Collector.IsRunning) Collector.Stop();
            var res = await StartCollectorAsync(true, false).ConfigureAwait(true);
            if (res.Success) ToastService.Success($"HTTP 采集配置已保存并启动（端口 {cfg.Port}）。");
            else ToastService.Error(res.Message);
            return res;
        }

        ToastService.Success("HTTP 采集配置已保存。");
        return OperationResult.Ok("HTTP 采集配置已保存。");
    }

    public string BuildCollectCode()
    {
        var cfg = Store.Settings.Collector;
        var host = cfg.PublicHost;
        // A blank PublicHost falls back to the machine's primary LAN IP.
        if (string.IsNullOrWhiteSpace(host)) host = SystemInfo.GetPrimaryLanIp();
        return HttpCollector.BuildCollectCode(host, cfg.Port, cfg.Token);
    }

    /// <summary>供 UI 记录操作日志的便捷入口。</summary>
    public void LogOperation(string action, string target, string result) =>
        Logs.AppendOperation(action, target, result);

    // ===== 内部：增量同步 =====
    // 名单与端口的变更在后台异步推送到驱动，所有推送经 _ioGate 串行，避免阻塞界面与并发竞态。
    private void OnIpListChanged(object? sender, IpListChangedEventArgs e)
    {
        // Changes made while the driver is not ready are not pushed here; the full sync run on
        // initialization or driver start carries them.
        if (ReadOnlyMode || !DriverReady) return;
        var listType = e.ListType;
        // Event data is converted to driver entries on the raising thread, and null arrays count
        // as empty, so the queued lambda does not read the event args later.
        var added = (e.Added ?? Array.Empty<IpRecord>()).Select(DriverService.ToEntry).ToList();
        var removed = (e.Removed ?? Array.Empty<IpRecord>()).Select(DriverService.ToEntry).ToList();
        var cleared = e.Cleared;
        // fire-and-forget：不在调用方线程等待驱动操作。
        _ = PushSerializedAsync(async () =>
        {
            // 清空 + 追加在一次 _ioGate 持有内完成
            if (cleared)
            {
                var r = await Driver.ClearListAsync(listType).ConfigureAwait(false);
                if (!r.Success) return r;
                if (added.Count > 0)
                    return await Driver.AddIpsAsync(listType, added).ConfigureAwait(false);
                return r;
            }
            // 增量：先删后加
            var result = OperationResult.Ok("操作成功");
            // For example, with two removals and one addition, the deletion runs first; if it
            // fails, the addition is skipped and the deletion's result is logged. With no changes,
            // the default success result is returned.
            if (removed.Count > 0)
            {
                result = await Driver.DelIpsAsync(listType, removed).ConfigureAwait(false);
                if (!result.Success) return result;
            }
            if (added.Count > 0)
                result = await Driver.AddIpsAsync(listType, added).ConfigureAwait(false);
            return result;
        }, "黑白名单增量同步");
    }

    private void OnPortsChanged(object? sender, PortsChangedEventArgs e)
    {
        if (ReadOnlyMode || !DriverReady) return;
        // The full current port list and honeypot set are sent, not a delta, so the most recent
        // push decides what the driver holds.
        var ports = e.CurrentPorts ?? Array.Empty<PortRecord>();
        var hp = e.CurrentHoneypots ?? Array.Empty<int>();
        _ = PushSerializedAsync(() =>
            Driver.SetPortsAsync(ports.Select(p => p.Port).ToList(), hp), "放行端口同步");
    }

    /// <summary>增量同步串行化：快速连续的变更若并发下发会互相覆盖或遇到驱动繁忙，
    /// 导致操作丢失。所有增量同步路径统一经 _ioGate 串行。</summary>
    private async Task PushSerializedAsync(Func<Task<OperationResult>> action, string actionName)
    {
        try
        {
            // ConfigureAwait(false) keeps this work on thread-pool threads; UI notification goes
            // through RaiseOnUi.
            await _ioGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var result = await action().ConfigureAwait(false);
                // A failure is recorded in LastSyncMessage and the operation log; a success only
                // updates the sync time and message.
                if (!result.Success)
                {
                    LastSyncMessage = result.Message;
                    Logs.AppendOperation(actionName, "驱动增量同步", result.Message);
                }
                else
                {
                    LastSyncTime = DateTime.Now;
                    LastSyncMessage = "成功";
                }
            }
            finally
            {
                _ioGate.Release();
            }
            // Raised after the gate is released, so UI handlers that start another push do not
            // wait on this one.
            RaiseOnUi(StatsChanged);
        }
        catch (Exception ex)
        {
            // Callers discard the returned task, so exceptions are caught and logged here.
            LogFile.Write(actionName + " 异常: " + ex);
        }
    }

    private void OnEventsAvailable(IReadOnlyList<BastionEvent> batch)
    {
        if (batch == null || batch.Count == 0) return;
        // 日志本身在 EventPump 已写入 LogStore，这里只处理自动拉黑
        ProcessAutoBlacklist(batch);
        RaiseOnUi(StatsChanged);
    }

    /// <summary>识别驱动自动拉黑事件并写入黑名单。</summary>
    private void ProcessAutoBlacklist(IReadOnlyList<BastionEvent> events)
    {
        if (events == null) return;
        foreach (var ev in events)
        {
            // 只关心自动拉黑事件
            if (ev.Type != 5u) continue;
            // The event key's text form is used as the IP for both the protected-address check and
            // the blacklist entry.
            var ipText = ev.Key.ToString();
            // 受保护地址（本机/局域网）不写入黑名单
            if (SystemInfo.IsProtectedAddress(ipText))
            {
                LogFile.Write("跳过受保护地址的自动拉黑: " + ipText);
                continue;
            }
            var src = MapAutoBlacklistSource(ev.Reason);
            // Only a non-null result, treated as a new entry, is logged and announced;
            // AutoBlacklistAdded is invoked on the current thread, not through RaiseOnUi.
            var added = Store.AddSingleIp(0u, ipText, src);
            if (added != null)
            {
                Logs.AppendOperation("自动拉黑", ipText, SourceNames.Describe(src) + " / " + Bastion.Firewall.BastionReasonText.Describe(ev.Reason));
                // 主动通知首页刷新
                try { AutoBlacklistAdded?.Invoke(ipText); }
                catch (Exception ex) { LogFile.Write("AutoBlacklistAdded 处理异常: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Maps a driver reason to a source code for AddSingleIp and SourceNames; for example, reason 4
    /// becomes source 3, and an unlisted reason such as 9 becomes 0.
    /// </summary>
    private static uint MapAutoBlacklistSource(uint reason) => reason switch
    {
        3u => 2u,
        4u => 3u,
        5u => 4u,
        _ => 0u
    };

    private void OnPumpFailed(string msg)
    {
        // 在后台刷新驱动状态
        AppEvents.ReportError("驱动事件读取失败：" + msg);
        // The refresh runs on the thread pool and its exceptions are swallowed; if the driver is
        // found not running, the refresh also stops the event pump.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await RefreshDriverStateAsync().ConfigureAwait(false); } catch { }
        });
    }

    // ===== 本机/内网 IP 保护 =====
    // 构造发送给驱动的受保护地址集合（最多128条），用于阻止驱动
    // 把本机、局域网、网关等地址自动加入黑名单。
    private List<BastionIpKey> BuildProtectedKeysForDriver()
    {
        var keys = new List<BastionIpKey>();
        try
        {
            foreach (var addr in SystemInfo.RefreshProtectedAddresses())
            {
                // Loopback addresses are skipped before the count check, so they never use one of
                // the MaxLocalIps slots; an exception part-way returns the keys collected so far.
                if (SystemInfo.IsLoopback(addr)) continue;   // 回环地址不占位
                if (keys.Count >= BastionIoctl.MaxLocalIps) break;
                keys.Add(BastionIpKey.From(addr));
            }
        }
        catch (Exception ex) { LogFile.Write("构建本机IP保护集合失败: " + ex.Message); }
        return keys;
    }

    /// <summary>把本机受保护地址集合推给驱动（启动防护/应用策略前调用）。</summary>
    private async Task PushProtectedBeforePolicyAsync()
    {
        // Callers already hold _ioGate, so this method does not take it; failures are only logged,
        // and the following policy push still runs.
        try
        {
            var keys = BuildProtectedKeysForDriver();
            var res = await Driver.SetLocalIpsAsync(keys).ConfigureAwait(true);
            if (!res.Success)
            {
                LogFile.Write("推送本机IP保护集合失败: " + res.Message);
                Logs.AppendOperation("本机IP保护", "推送受保护地址集合", res.Message);
            }
        }
        catch (Exception ex) { LogFile.Write("推送本机IP保护集合异常: " + ex.Message); }
    }

    /// <summary>手动重新推送本机受保护 IP 集合。</summary>
    public async Task<OperationResult> PushProtectedAddressesAsync()
    {
        if (ReadOnlyMode)
            return OperationResult.Fail("只读浏览模式：不允许修改驱动配置。");
        if (!DriverReady)
            return OperationResult.Fail("驱动未运行或设备不可用。");

        await _ioGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Readiness is checked again after waiting, because the driver state can change while
            // another push holds the gate.
            if (!DriverReady) return OperationResult.Fail("驱动未运行或设备不可用。");
            var keys = BuildProtectedKeysForDriver();
            var res = await Driver.SetLocalIpsAsync(keys).ConfigureAwait(true);
            if (res.Success)
            {
                LastSyncTime = DateTime.Now;
                Logs.AppendOperation("本机IP保护", "推送受保护地址集合", $"已推送 {keys.Count} 个地址");
            }
            else
            {
                Logs.AppendOperation("本机IP保护", "推送受保护地址集合", res.Message);
            }
            return res;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    // 系统网络地址/可用性变化后在线程池线程回调，统一转到工作线程处理。
    private void OnNetworkAddressChanged(object? sender, EventArgs e) => HandleNetworkChange();
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => HandleNetworkChange();

    /// <summary>处理系统网络地址/可用性变化：重新解析并推送本机受保护 IP 集合。</summary>
    private void HandleNetworkChange()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The address refresh runs before the early-return checks, so it also happens in
                // read-only mode or before initialization.
                SystemInfo.RefreshProtectedAddresses();
                if (_shutdown || ReadOnlyMode || !_initialized || !DriverReady) return;
                // 从黑名单中剔除已成为受保护地址的条目
                int pruned = Store.PruneProtectedBlacklist();
                if (pruned > 0)
                    Logs.AppendOperation("本机IP保护", "网络地址变化", $"已从黑名单剔除 {pruned} 个受保护地址");
                // 与其它驱动操作共用 _ioGate 串行化
                await _ioGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Shutdown and readiness are checked again because they can change while this
                    // task waits for the gate.
                    if (_shutdown || ReadOnlyMode || !DriverReady) return;
                    var keys = BuildProtectedKeysForDriver();
                    var res = await Driver.SetLocalIpsAsync(keys).ConfigureAwait(false);
                    if (res.Success)
                        Logs.AppendOperation("本机IP保护", "网络地址变化", $"已重推 {keys.Count} 个受保护地址");
                    else
                        LogFile.Write("网络地址变化后推送本机IP保护集合失败: " + res.Message);
                }
                finally { _ioGate.Release(); }
            }
            catch (Exception ex) { LogFile.Write("处理网络地址变化异常: " + ex); }
        });
    }

    // 调用线程已是 UI 线程（或无 Dispatcher）时直接调用；
    // 否则以后台优先级异步投递到 UI 线程，不阻塞调用方。
    private static void RaiseOnUi(Action? action)
    {
        if (action == null) return;
        var app = System.Windows.Application.Current;
        // Handlers run inline when there is no Application or dispatcher, or when already on its
        // thread; exceptions are logged in both paths.
        if (app == null || app.Dispatcher == null || app.Dispatcher.CheckAccess())
        {
            try { action(); } catch (Exception ex) { LogFile.Write("UI 事件处理异常: " + ex); }
            return;
        }
        // Background priority lets queued UI work and input run before these notifications.
        app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try { action(); } catch (Exception ex) { LogFile.Write("UI 事件处理异常: " + ex); }
        }));
    }

    public void Shutdown()
    {
        if (_shutdown) return;
        // The flag is set before anything is disposed, so network-change tasks that start
        // afterwards return early.
        _shutdown = true;
        try
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        catch { }
        // Each disposal is wrapped separately so one failure does not skip the rest; logs are
        // flushed before they are disposed.
        try { Traffic.Dispose(); } catch { }
        try { Events.Dispose(); } catch { }
        try { Collector.Dispose(); } catch { }
        try { Logs.Flush(); } catch { }
        try { Logs.Dispose(); } catch { }
        try { Store.Dispose(); } catch { }
    }
}
