/*
 * Manages the BastionFw kernel driver service through the service control manager and pushes
 * filtering state to its device. Service operations open the manager and the service, act, then
 * close both handles in reverse order; their failures come back as OperationResult values, except
 * QueryStateAsync, which throws Win32Exception. Device work goes through TryExecute, which opens a
 * fresh BastionClient for each call and turns any exception into a message. RunAsync wraps that on
 * the thread pool and prefixes the message with the operation name, so a failure reads as the name
 * plus the exception text.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using Bastion.Firewall;
using BastionFirewall.Models;
using static BastionFirewall.Services.NativeMethods;

namespace BastionFirewall.Services;

/// <summary>
/// BastionFw 驱动：经服务控制管理器安装、启停、卸载内核驱动服务，经 \\.\BastionFw 设备下发配置与名单。
/// 设备调用都在线程池上执行，不占用界面线程。
/// </summary>
public sealed class DriverService
{
    public const string ServiceName = "BastionFw";
    private const string ServiceDisplayName = "堡垒防火墙内核驱动";
    private const string DefaultSyncMessage = "配置已同步到驱动。";

    /// <summary>查询驱动服务状态：是否安装、是否运行、启动类型、映像路径、显示名，以及设备能否打开。</summary>
    public Task<DriverStateInfo> QueryStateAsync() => Task.Run(() =>
    {
        var state = new DriverStateInfo();
        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) throw LastError("打开服务控制管理器失败");
        try
        {
            var svc = OpenService(scm, ServiceName, SERVICE_QUERY_STATUS | SERVICE_QUERY_CONFIG);
            if (svc == IntPtr.Zero)
            {
                // A missing service is not an error: the default state, with nothing installed or
                // running, is returned.
                if (Marshal.GetLastWin32Error() == ERROR_SERVICE_DOES_NOT_EXIST) return state;
                throw LastError("打开驱动服务失败");
            }
            try
            {
                if (!QueryServiceStatus(svc, out var status)) throw LastError("查询驱动服务状态失败");
                state.ServiceInstalled = true;
                state.Running = status.dwCurrentState == SERVICE_RUNNING;

                // This first call passes no buffer only to learn the required size in needed; its
                // return value is ignored.
                QueryServiceConfig(svc, IntPtr.Zero, 0, out var needed);
                var buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!QueryServiceConfig(svc, buffer, needed, out _)) throw LastError("查询驱动服务配置失败");
                    var config = Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(buffer);
                    state.StartType = config.dwStartType;
                    // Both strings point into the same buffer, so they are copied out before the
                    // finally block frees it.
                    state.ImagePath = Marshal.PtrToStringUni(config.lpBinaryPathName);
                    state.DisplayName = Marshal.PtrToStringUni(config.lpDisplayName);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }

        // The device is probed only when the service is running; the no-op action just checks that
        // the device opens and closes.
        state.DeviceAvailable = state.Running && TryExecute(_ => true, out _, out _);
        return state;
    });

    /// <summary>读取驱动状态；设备无应答时为 null。</summary>
    public Task<BastionStatus?> GetStatusAsync() =>
        Task.Run(() => TryExecute(c => c.GetStatus(), out var status, out _) ? status : (BastionStatus?)null);

    /// <summary>打开设备执行一次调用后关闭；失败时 error 为原因。</summary>
    public bool TryExecute<T>(Func<BastionClient, T> action, out T value, out string? error)
    {
        // Every exception, including one thrown by action, is caught; on failure value is default
        // and error holds the exception message, and the client is disposed in both cases.
        try
        {
            using var client = BastionClient.Open();
            value = action(client);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            value = default!;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 全量同步：先推受保护地址，再清空并分批下发白名单与黑名单，然后是放行端口与蜜罐端口，最后下发配置。
    /// 分批之间读出的驱动事件交给 residualHandler。
    /// </summary>
    public Task<OperationResult> SyncAllAsync(BastionConfig config, List<BastionIpKey> protectedKeys, IpRecord[] whitelist, IpRecord[] blacklist,
        PortRecord[] ports, IReadOnlyList<int> honeypots, Action<IReadOnlyList<BastionEvent>>? residualHandler = null) =>
        RunAsync("同步配置", c =>
        {
            // Steps run in order on one client: protected addresses, then the whitelist (type 1)
            // and blacklist (type 0) are each cleared and refilled in batches, then both port sets
            // are replaced, and the config goes last. An exception skips the remaining steps and
            // the sync reports failure, while steps already done stay applied in the driver.
            c.SetLocalIps(protectedKeys.ToArray());
            foreach (var (listType, records) in new[] { (1u, whitelist), (0u, blacklist) })
            {
                c.ClearList(listType);
                foreach (var batch in records.Select(ToEntry).Chunk(BastionIoctl.MaxIpsPerCall))
                {
                    c.AddIps(listType, batch);
                    // Events read after each batch reach residualHandler only when there are some;
                    // without a handler they are dropped.
                    var events = c.ReadEvents();
                    if (events.Length > 0) residualHandler?.Invoke(events);
                }
            }
            // PortOpSet replaces the whole set of each port kind rather than adding to it.
            c.PortOp(BastionIoctl.PortOpSet, BastionIoctl.PortKindAllowed, ports.Select(p => p.Port));
            c.PortOp(BastionIoctl.PortOpSet, BastionIoctl.PortKindHoneypot, honeypots);
            c.SetConfig(config);
        }, DefaultSyncMessage);

    public Task<OperationResult> PushConfigAsync(BastionConfig config) =>
        RunAsync("下发配置", c => c.SetConfig(config));

    /// <summary>
    /// IPAddress.Parse throws on text that is not an address; inside a RunAsync work item that
    /// becomes a failed result.
    /// </summary>
    public static BastionIpEntry ToEntry(IpRecord record) =>
        new() { Key = BastionIpKey.From(IPAddress.Parse(record.Ip)), Source = record.Source };

    public Task<OperationResult> AddIpsAsync(uint listType, List<BastionIpEntry> entries) =>
        RunAsync("下发" + ListName(listType), c =>
        {
            // Chunk keeps each call within MaxIpsPerCall entries, leaving the remainder in the
            // last batch; an empty list makes no device calls.
            foreach (var batch in entries.Chunk(BastionIoctl.MaxIpsPerCall)) c.AddIps(listType, batch);
        });

    public Task<OperationResult> DelIpsAsync(uint listType, List<BastionIpEntry> entries) =>
        RunAsync("从驱动删除" + ListName(listType), c =>
        {
            foreach (var batch in entries.Chunk(BastionIoctl.MaxIpsPerCall)) c.DelIps(listType, batch);
        });

    public Task<OperationResult> ClearListAsync(uint listType) =>
        RunAsync("清空驱动" + ListName(listType), c => c.ClearList(listType));

    /// <summary>以整组替换的方式下发放行端口与蜜罐端口。</summary>
    public Task<OperationResult> SetPortsAsync(List<int> ports, IReadOnlyList<int> honeypots) =>
        RunAsync("下发端口", c =>
        {
            c.PortOp(BastionIoctl.PortOpSet, BastionIoctl.PortKindAllowed, ports);
            c.PortOp(BastionIoctl.PortOpSet, BastionIoctl.PortKindHoneypot, honeypots);
        });

    public Task<OperationResult> SetLocalIpsAsync(List<BastionIpKey> keys) =>
        RunAsync("下发受保护地址", c => c.SetLocalIps(keys.ToArray()));

    /// <summary>复制驱动文件到系统驱动目录，并注册内核驱动服务（自动或按需启动）。</summary>
    public OperationResult Install(string sysPath, bool autoStart)
    {
        if (string.IsNullOrWhiteSpace(sysPath) || !File.Exists(sysPath))
            return OperationResult.Fail("驱动文件不存在：" + sysPath);

        var target = AppPaths.InstalledDriverPath;
        try
        {
            // 选中的就是已安装的那份时无需复制（文件不能复制到自身）。
            if (!string.Equals(Path.GetFullPath(sysPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(sysPath, target, true);
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("复制驱动文件失败：" + ex.Message);
        }

        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
        if (scm == IntPtr.Zero) return OperationResult.Fail("打开服务控制管理器失败：" + LastErrorText());
        try
        {
            // The new handle is opened with query-status rights only and closed at once; if the
            // service already exists, creation fails and the system error text is returned.
            var svc = CreateService(scm, ServiceName, ServiceDisplayName, SERVICE_QUERY_STATUS, SERVICE_KERNEL_DRIVER,
                autoStart ? SERVICE_AUTO_START : SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL, target, null, IntPtr.Zero, null, null, null);
            if (svc == IntPtr.Zero) return OperationResult.Fail("注册驱动服务失败：" + LastErrorText());
            CloseServiceHandle(svc);
            return OperationResult.Ok("驱动服务已安装（" + (autoStart ? "自动启动" : "手动启动") + "）：" + target);
        }
        finally { CloseServiceHandle(scm); }
    }

    public OperationResult Start() => WithService(SERVICE_START, "启动驱动失败：", svc =>
    {
        // A service that is already running counts as success.
        if (StartService(svc, 0, null)) return OperationResult.Ok("驱动服务已启动。");
        int code = Marshal.GetLastWin32Error();
        return code == ERROR_SERVICE_ALREADY_RUNNING
            ? OperationResult.Ok("驱动服务已在运行。")
            : OperationResult.Fail("启动驱动失败：" + Describe(code));
    });

    /// <summary>
    /// Stop and Uninstall share StopService, where null means the service is now stopped; Uninstall
    /// deletes only in that case and otherwise returns the stop failure.
    /// </summary>
    public OperationResult Stop() => WithService(SERVICE_STOP, "停止驱动失败：", svc =>
        StopService(svc) ?? OperationResult.Ok("驱动服务已停止。"));

    /// <summary>先停止，再删除驱动服务。</summary>
    public OperationResult Uninstall() => WithService(SERVICE_STOP | DELETE, "卸载驱动失败：", svc =>
        StopService(svc) ?? (DeleteService(svc)
            ? OperationResult.Ok("驱动服务已卸载。")
            : OperationResult.Fail("卸载驱动失败：" + LastErrorText())));

    /// <summary>停止服务；已停止也算成功（返回 null），其余错误返回失败结果。</summary>
    private static OperationResult? StopService(IntPtr svc)
    {
        // ERROR_SERVICE_NOT_ACTIVE is treated as already stopped, so stopping a stopped service
        // succeeds.
        if (ControlService(svc, SERVICE_CONTROL_STOP, out _)) return null;
        int code = Marshal.GetLastWin32Error();
        return code == ERROR_SERVICE_NOT_ACTIVE ? null : OperationResult.Fail("停止驱动失败：" + Describe(code));
    }

    /// <summary>
    /// The manager is opened with connect rights only and the service with the caller's access
    /// mask; the last error is read right after a failed open, before any handle is closed.
    /// </summary>
    private static OperationResult WithService(uint access, string failPrefix, Func<IntPtr, OperationResult> action)
    {
        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return OperationResult.Fail("打开服务控制管理器失败：" + LastErrorText());
        try
        {
            var svc = OpenService(scm, ServiceName, access);
            if (svc == IntPtr.Zero) return OperationResult.Fail(failPrefix + LastErrorText());
            try { return action(svc); }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>在线程池上打开设备执行 work，结果说明以 what 开头。</summary>
    private Task<OperationResult> RunAsync(string what, Action<BastionClient> work, string? successMessage = null) =>
        Task.Run(() => TryExecute(c => { work(c); return true; }, out _, out var error)
            ? OperationResult.Ok(successMessage ?? what + "成功。")
            : OperationResult.Fail(what + "失败：" + error));

    /// <summary>
    /// Only 1 means whitelist; every other value is named blacklist.
    /// </summary>
    private static string ListName(uint listType) => listType == 1u ? "白名单" : "黑名单";

    /// <summary>
    /// Combines the system message for the code with the number itself.
    /// </summary>
    private static string Describe(int code) => new Win32Exception(code).Message + "（错误码 " + code + "）";

    private static string LastErrorText() => Describe(Marshal.GetLastWin32Error());

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write throw LastError(...); the
    /// code is read first, before any other call can replace the last error.
    /// </summary>
    private static Win32Exception LastError(string what)
    {
        int code = Marshal.GetLastWin32Error();
        return new Win32Exception(code, what + "：" + Describe(code));
    }
}
