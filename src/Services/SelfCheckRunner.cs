/*
 * Runs an end-to-end self-check of the firewall driver and its services, records each step as a
 * pass or fail item, and writes the result to a JSON report. RunAsync drives the sequence: it
 * checks the driver, starts protection, pushes test list entries, ports and a policy, then runs
 * the connection-disconnect and HTTP-collector tests. After that it removes the test data,
 * restores the policy and stops protection. Every push is confirmed by polling the driver through
 * WaitUntil and the Get* helpers rather than by trusting the call's result. The policy, the
 * protection flag and the collector settings are captured first, and the finally block puts them
 * back even when a step throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bastion.Firewall;
using BastionFirewall.Helpers;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>
/// Stateless; every call works only through the AppServices passed in and the report it builds, and
/// RunAsync is the single entry point.
/// </summary>
public static class SelfCheckRunner
{
    /// <summary>
    /// Fixed test entries: the whitelist and blacklist addresses are distinct, so each list's count
    /// change can be checked on its own, and the ports are removed again during cleanup.
    /// </summary>
    private const string WhitelistTestIp = "203.0.113.250";
    private const string BlacklistTestIp = "198.51.100.250";
    private const int TestPort = 18081;
    private const int TestHoneypot = 33991;
    private const int CollectorPort = 18080;

    /// <summary>
    /// Returns Ok only when no report item failed; any exception is turned into a Fail result with
    /// a report item, after the report file has been written.
    /// </summary>
    public static async Task<OperationResult> RunAsync(AppServices services)
    {
        var report = new SelfCheckReport { StartedAt = DateTime.Now };
        // Cloned so later edits to the live settings cannot change the copy used for restoring,
        // and so the test policy at 96 can start from the user's values.
        var originalPolicy = services.Store.Settings.Policy.Clone();
        var originalPolicyEnabled = services.PolicyEnabled;
        // The collector test edits the live collector settings, so the user's are kept here.
        var originalCollector = services.Store.Settings.Collector.Clone();
        var collectorWasRunning = services.Collector.IsRunning;
        // Set from RunCollectorTestAsync; it is true only when that test threw while the collector
        // was still running, which changes how the finally block stops it.
        var collectorStarted = false;
        try
        {
            // With no driver the run ends at once with one failed item and a report, and nothing
            // is changed, so the finally block has nothing of the test's to undo beyond reapplying
            // the saved values.
            if (!services.DriverReady)
            {
                Add(report, "驱动运行中", false, "驱动未就绪：" + (services.DriverState?.Summary ?? "未知"));
                WriteReport(services, report);
                return OperationResult.Fail("自测失败：驱动未运行。");
            }

            report.DriverSummary = services.DriverState.Summary;
            var baselineStatus = GetStatus(services);
            // Falls back to 0 when GET_STATUS fails, while the next item records that failure.
            report.BaselineBlocked = baselineStatus?.TotalBlocked ?? 0;
            Add(report, "驱动运行中", true, services.DriverState.Summary);
            Add(report, "GET_STATUS 读取", baselineStatus.HasValue,
                baselineStatus.HasValue ? $"协议版本 0x{baselineStatus.Value.ProtocolVersion:X8}，运行 {baselineStatus.Value.UptimeSeconds}s" : "读取失败");
            // Baseline counts are kept so the add checks below look for growth and the cleanup
            // check looks for a return to these numbers; a failed read makes both compare against
            // 0.
            var baselineCounts = GetListCounts(services);

            var start = await services.StartPolicyAsync().ConfigureAwait(false);
            // Polls the driver for up to 4 seconds, so the item passes only if the driver itself
            // reports the policy as enabled, not just the start call.
            var started = WaitUntil(() =>
            {
                var config = GetConfig(services);
                return config.HasValue && config.Value.PolicyEnabled == 1;
            }, 4000);
            Add(report, "启动防护 SET_CONFIG(PolicyEnabled=1)", start.Success && started, start.Message);

            services.Store.AddIps(1, new[] { WhitelistTestIp });
            var whiteAdded = WaitUntil(() =>
            {
                var c = GetListCounts(services);
                // Example: with a baseline whitelist count of 3, this passes once the driver
                // reports 4 or more; a failed GET_LIST_COUNTS read counts as not yet.
                return c.HasValue && c.Value.WhitelistCount > (baselineCounts?.WhitelistCount ?? 0);
            });
            var whiteCounts = GetListCounts(services);
            Add(report, "白名单 ADD_IPS 增量下发", whiteAdded, whiteCounts.HasValue ? $"驱动白名单={whiteCounts.Value.WhitelistCount}" : "GET_LIST_COUNTS 失败");

            services.Store.AddIps(0, new[] { BlacklistTestIp });
            var blackAdded = WaitUntil(() =>
            {
                var c = GetListCounts(services);
                return c.HasValue && c.Value.BlacklistCount > (baselineCounts?.BlacklistCount ?? 0);
            });
            var blackCounts = GetListCounts(services);
            Add(report, "黑名单 ADD_IPS 增量下发", blackAdded, blackCounts.HasValue ? $"驱动黑名单={blackCounts.Value.BlacklistCount}" : "GET_LIST_COUNTS 失败");

            services.Store.AddPorts(new[] { TestPort.ToString() }, "manual");
            var portAdded = WaitUntil(() =>
            {
                var p = GetPorts(services);
                // The property pattern also rejects a null result, so a failed GET_PORTS read just
                // means keep polling.
                return p is { AllowedPorts: var allowed } && allowed.Contains(TestPort);
            });
            Add(report, "放行端口 PORT_OP(ADD) 下发", portAdded, $"端口 {TestPort}{(portAdded ? " 已生效" : " 未生效")}");

            services.Store.AddHoneypot(TestHoneypot);
            var honeypotAdded = WaitUntil(() =>
            {
                var p = GetPorts(services);
                return p != null && p.HoneypotPorts.Contains(TestHoneypot);
            });
            Add(report, "蜜罐端口 PORT_OP(ADD) 下发", honeypotAdded, $"端口 {TestHoneypot}{(honeypotAdded ? " 已生效" : " 未生效")}");

            // Test values are written onto a clone of the saved policy, so the user's other
            // settings stay as they were during the run; the check below confirms that both limits
            // reached the driver and that protection is still on.
            var policy = originalPolicy.Clone();
            policy.RateLimitPer10s = 60;
            policy.ConnLimitPerIp = 10;
            policy.LogBlocked = true;
            policy.AutoBlacklistOnHoneypot = true;
            var policyApply = await services.ApplyPolicyAsync(policy).ConfigureAwait(false);
            var policyApplied = WaitUntil(() =>
            {
                var c = GetConfig(services);
                return c.HasValue && c.Value.RateLimitPer10s == 60 && c.Value.ConnLimitPerIp == 10 && c.Value.PolicyEnabled == 1;
            });
            Add(report, "应用安全策略 SET_CONFIG(Rate=60次/10秒/Conn=10)", policyApply.Success && policyApplied, policyApply.Message);

            // Both network tests run while the test policy is active; each records its own
            // failures instead of throwing.
            RunDisconnectTest(services, report);
            collectorStarted = await RunCollectorTestAsync(services, report).ConfigureAwait(false);

            services.Store.RemoveIps(1, new[] { WhitelistTestIp });
            services.Store.RemoveIps(0, new[] { BlacklistTestIp });
            if (services.Store.SnapshotWhitelist().FirstOrDefault(r => r.Ip == "127.0.0.2" && r.Source == 1) != null)
            {
                services.Store.RemoveIps(1, new[] { "127.0.0.2" });
            }
            services.Store.RemovePorts(new[] { TestPort });
            services.Store.RemoveHoneypot(TestHoneypot);
            // Cleanup passes only when the test ports are gone and both list counts are back at or
            // below their baselines within 4 seconds.
            var cleaned = WaitUntil(() =>
            {
                var p = GetPorts(services);
                var c = GetListCounts(services);
                return p != null && c.HasValue
                    && !p.AllowedPorts.Contains(TestPort)
                    && !p.HoneypotPorts.Contains(TestHoneypot)
                    && c.Value.WhitelistCount <= (baselineCounts?.WhitelistCount ?? 0)
                    && c.Value.BlacklistCount <= (baselineCounts?.BlacklistCount ?? 0);
            }, 4000);
            Add(report, "测试数据清理（DEL_IPS/PORT_OP DEL）", cleaned, cleaned ? "驱动计数已恢复" : "驱动计数未恢复");

            // Only the rate and connection limits are compared after restoring, and the GET_CONFIG
            // read happens once, without polling.
            await services.ApplyPolicyAsync(originalPolicy).ConfigureAwait(false);
            var restoredConfig = GetConfig(services);
            Add(report, "恢复原安全策略",
                restoredConfig.HasValue && restoredConfig.Value.RateLimitPer10s == originalPolicy.RateLimitPer10s
                && restoredConfig.Value.ConnLimitPerIp == originalPolicy.ConnLimitPerIp,
                restoredConfig.HasValue ? $"限速={restoredConfig.Value.RateLimitPer10s} 次/10秒 并发={restoredConfig.Value.ConnLimitPerIp}" : "GET_CONFIG 失败");
            var stop = await services.StopPolicyAsync().ConfigureAwait(false);
            var stopped = WaitUntil(() =>
            {
                var config = GetConfig(services);
                return config.HasValue && config.Value.PolicyEnabled == 0;
            }, 4000);
            Add(report, "停止防护 SET_CONFIG(PolicyEnabled=0)", stop.Success && stopped, stop.Message);

            // Checks only that the status can still be read; the blocked count is reported, not
            // compared with the baseline.
            var finalStatus = GetStatus(services);
            Add(report, "GET_STATUS 复核（拦截计数可读）", finalStatus.HasValue,
                finalStatus.HasValue ? $"TotalBlocked={finalStatus.Value.TotalBlocked} TotalClassify={finalStatus.Value.TotalClassifyCalls}" : "读取失败");
            WriteReport(services, report);
            return report.FailCount == 0 ? OperationResult.Ok($"自测全部通过：{report.PassCount} 项") : OperationResult.Fail($"自测存在失败：{report.FailCount} 项");
        }
        catch (Exception ex)
        {
            report.Error = ex.ToString();
            Add(report, "自测执行异常", false, ex.Message);
            LogFile.Write("自测异常: " + ex);
            WriteReport(services, report);
            return OperationResult.Fail("自测异常：" + ex.Message);
        }
        finally
        {
            // Each restore step sits in its own try, so a failure in one never skips the ones
            // after it.
            try
            {
                // Normally the collector is stopped directly; when the collector test returned
                // true, that is skipped and the next block stops it through StopCollectorAsync
                // instead.
                if (services.Collector.IsRunning && !collectorStarted)
                {
                    services.Collector.Stop();
                }
            }
            catch
            {
            }
            try
            {
                if (services.Collector.IsRunning)
                {
                    await services.StopCollectorAsync(false, false);
                }
            }
            catch
            {
            }
            try
            {
                // The user's collector settings come back, and a collector that was running
                // starts again on them.
                services.Store.UpdateSettings(c => c.Collector = originalCollector, false);
                if (collectorWasRunning)
                {
                    await services.StartCollectorAsync(false, false);
                }
            }
            catch
            {
            }
            try
            {
                // Reapplied on every exit, including after a successful run, so an exception
                // anywhere still leaves the user's policy in place.
                await services.ApplyPolicyAsync(originalPolicy);
            }
            catch
            {
            }
            try
            {
                // Protection goes back to the state it had before the self-check: started again if
                // it was on, otherwise stopped if it is still on (an exit before the stop step).
                if (originalPolicyEnabled && !services.PolicyEnabled)
                {
                    await services.StartPolicyAsync();
                }
                else if (!originalPolicyEnabled && services.PolicyEnabled)
                {
                    await services.StopPolicyAsync();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens a real loopback TCP connection, finds it in the connection snapshot, disconnects it by
    /// remote IP and checks that it is gone or fewer; sockets are closed in the finally block
    /// whatever the outcome.
    /// </summary>
    private static void RunDisconnectTest(AppServices services, SelfCheckReport report)
    {
        TcpListener? listener = null;
        TcpClient? source = null;
        TcpClient? accepted = null;
        try
        {
            listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 19023);
            listener.Start();
            source = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            source.Connect(IPAddress.Parse("127.0.0.1"), 19023);
            accepted = listener.AcceptTcpClient();
            // Gives the new connection time to show up before the snapshot is read; the same pause
            // follows the disconnect.
            Thread.Sleep(350);
            var snapshot = services.Connections.GetSnapshotAsync().GetAwaiter().GetResult();
            var target = snapshot.Items.FirstOrDefault(r => r.RemoteIp == "127.0.0.2");
            Add(report, "当前连接快照（按远端 IP 聚合）", target != null, target != null ? $"127.0.0.2 连接数={target.Count} 进程={target.ProcessName}" : "未找到回环连接");
            // Without a matching connection there is nothing to disconnect, so the two later items
            // are not added.
            if (target == null)
            {
                return;
            }
            var result = services.Connections.DisconnectAsync("127.0.0.2").GetAwaiter().GetResult();
            var ok = result.Disconnected >= 1;
            Add(report, "断开 IPv4 连接（SetTcpEntry/DELETE_TCB）", ok, $"断开={result.Disconnected} 失败={result.Failed}{(string.IsNullOrEmpty(result.Error) ? "" : " " + result.Error)}");
            Thread.Sleep(350);
            var after = services.Connections.GetSnapshotAsync().GetAwaiter().GetResult()
                .Items.FirstOrDefault(r => r.RemoteIp == "127.0.0.2");
            // Passes if the address has vanished or its aggregated count fell, e.g. from 2 to 1.
            Add(report, "断开后连接消失/减少", after == null || after.Count < target.Count, after == null ? "已消失" : $"剩余 {after.Count}");
        }
        catch (Exception ex)
        {
            Add(report, "断开连接测试", false, ex.Message);
        }
        finally
        {
            try { source?.Close(); } catch { }
            try { accepted?.Close(); } catch { }
            try { listener?.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Returns false after a normal run, whether or not its checks passed, because the collector is
    /// already stopped there; after an exception it returns whether the collector is still running.
    /// </summary>
    private static async Task<bool> RunCollectorTestAsync(AppServices services, SelfCheckReport report)
    {
        try
        {
            // Edits the live collector settings object, which is why RunAsync saved a clone
            // beforehand.
            var config = services.Store.Settings.Collector;
            config.Port = CollectorPort;
            config.Enabled = false;
            config.PublicOnly = false;
            config.TrustXForwardedFor = false;
            services.Store.UpdateSettings(c => c.Collector = config, false);
            var start = await services.StartCollectorAsync(false, false).ConfigureAwait(false);
            if (!start.Success)
            {
                Add(report, $"HTTP 采集启动（http://+:{CollectorPort}/）", false, start.Message);
                return false;
            }

            Add(report, $"HTTP 采集启动（http://+:{CollectorPort}/）", true, start.Message);
            // Stopping and starting again checks that the collector can restart on the same port.
            services.Collector.Stop();
            var restart = await services.StartCollectorAsync(false, false).ConfigureAwait(false);
            if (!restart.Success)
            {
                Add(report, "HTTP 采集重启", false, restart.Message);
                return false;
            }
            using (var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(5),
                ConnectCallback = async (context, token) =>
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                    try
                    {
                        await socket.ConnectAsync(context.DnsEndPoint, token).ConfigureAwait(false);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        // The socket is released here only on failure; on success the
                        // NetworkStream owns it and disposes it.
                        socket.Dispose();
                        throw;
                    }
                }
            })
            {
                Timeout = TimeSpan.FromSeconds(5)
            })
            {
                var pingResponse = await http.GetAsync($"http://127.0.0.1:{CollectorPort}/c/ping").ConfigureAwait(false);
                Add(report, "采集 /c/ping 返回 200", pingResponse.StatusCode == HttpStatusCode.OK, $"HTTP {(int)pingResponse.StatusCode}");
                var js = await http.GetStringAsync($"http://127.0.0.1:{CollectorPort}/c/collect.js?token={config.Token}").ConfigureAwait(false);
                // The detail is cut to the first 80 characters, so the report shows only the start
                // of the script.
                Add(report, "采集 /c/collect.js 返回 JS", js.IndexOf("Bastion", StringComparison.Ordinal) >= 0, js.Length > 80 ? js[..80] : js);
                var ipAdded = WaitUntil(() => services.Store.SnapshotWhitelist().Any(r => r.Ip == "127.0.0.2" && r.Source == 1), 4000);
                Add(report, "采集 IP 自动加入白名单（来源=HTTP采集）", ipAdded, ipAdded ? "127.0.0.2 已加入" : "未找到 127.0.0.2 白名单记录");
                var apiResponse = await http.GetAsync($"http://127.0.0.1:{CollectorPort}/api/collect?token={config.Token}").ConfigureAwait(false);
                var cors = false;
                if (apiResponse.Headers.TryGetValues("Access-Control-Allow-Origin", out var corsValues))
                {
                    // Only a literal "*" value counts as the expected CORS header.
                    cors = corsValues.Any(v => v == "*");
                }
                Add(report, "采集 /api/collect 200 + CORS *", apiResponse.StatusCode == HttpStatusCode.OK && cors, $"HTTP {(int)apiResponse.StatusCode} CORS={cors}");
            }
            var stop = await services.StopCollectorAsync(false, false).ConfigureAwait(false);
            Add(report, "HTTP 采集停止", stop.Success && !services.Collector.IsRunning, stop.Message);
            // The collector was stopped just above, so RunAsync's finally block has no stop to
            // handle.
            return false;
        }
        catch (Exception ex)
        {
            Add(report, "HTTP 采集端到端", false, ex.Message);
            return services.Collector.IsRunning;
        }
    }

    private static void Add(SelfCheckReport report, string name, bool pass, string detail)
    {
        // A null detail is stored as empty so the serialized report has no null details.
        report.Items.Add(new SelfCheckItem { Name = name, Pass = pass, Detail = detail ?? string.Empty });
        Console.WriteLine((pass ? "[PASS] " : "[FAIL] ") + name + "  " + detail);
    }

    /// <summary>
    /// Polls every 120 ms until the condition holds or the timeout passes; exceptions from the
    /// condition count as not yet met. With the default 3000 ms that is about 25 attempts, and it
    /// blocks the calling thread throughout.
    /// </summary>
    private static bool WaitUntil(Func<bool> condition, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                if (condition())
                {
                    return true;
                }
            }
            catch
            {
            }
            Thread.Sleep(120);
        }
        return false;
    }

    private static BastionStatus? GetStatus(AppServices services)
        => services.Driver.TryExecute(c => c.GetStatus(), out var v, out _) ? v : null;

    private static BastionConfig? GetConfig(AppServices services)
        => services.Driver.TryExecute(c => c.GetConfig(), out var v, out _) ? v : null;

    private static BastionListCounts? GetListCounts(AppServices services)
        => services.Driver.TryExecute(c => c.GetListCounts(), out var v, out _) ? v : null;

    private static BastionPorts? GetPorts(AppServices services)
        => services.Driver.TryExecute(c => c.GetPorts(), out var v, out _) ? v : null;

    /// <summary>
    /// Works out the totals from the items at write time, so it can be called at any point,
    /// including after an early failure.
    /// </summary>
    private static void WriteReport(AppServices services, SelfCheckReport report)
    {
        try
        {
            report.FinishedAt = DateTime.Now;
            report.PassCount = report.Items.Count(i => i.Pass);
            report.FailCount = report.Items.Count(i => !i.Pass);
            report.Pass = report.FailCount == 0;
            // Relaxed escaping keeps non-ASCII text readable in the JSON instead of turning it
            // into escape sequences.
            var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            var path = Path.Combine(AppPaths.Root, "selftest-report.json");
            // Overwrites the previous report; UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, json + Environment.NewLine, new UTF8Encoding(false));
            LogFile.Write("自测报告已写入: " + path + "  PASS=" + report.PassCount + " FAIL=" + report.FailCount + (report.Error != null ? " ERROR=" + report.Error : ""));
        }
        catch (Exception ex)
        {
            // A failed write is only logged, so writing the report never changes the result
            // RunAsync returns.
            LogFile.Write("写自测报告失败: " + ex);
        }
    }
}
