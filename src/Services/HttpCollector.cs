using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using BastionFirewall.Helpers;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>
/// HTTP 白名单采集：访客打开带采集代码的页面（或直接访问采集地址）时，
/// 把访客 IP 以来源 1（HTTP 采集）加入白名单。
/// 路径：/c/ping、/c/collect.js?token=、/api/collect?token=、/api/whitelist?token=&lt;接口Token&gt;&amp;ip=。
/// </summary>
public sealed class HttpCollector : IDisposable
{
    private const string FirewallRuleName = "Bastion HTTP Collector";

    private readonly ConfigStore _store;
    private readonly object _gate = new();
    private HttpListener? _listener;
    private string _token = string.Empty;
    private string _apiToken = string.Empty;
    private bool _trustXForwardedFor;
    private bool _publicOnly;

    public HttpCollector(ConfigStore store)
    {
        _store = store;
    }

    /// <summary>有 IP 新加入白名单时触发（参数为该 IP）。</summary>
    public event Action<string>? IpCollected;

    /// <summary>启动、停止或计数变化时触发。</summary>
    public event Action? StatusChanged;

    public bool IsRunning => _listener?.IsListening == true;

    /// <summary>最近一次成功启动的端口，停止后仍可读。</summary>
    public int Port { get; private set; }

    /// <summary>新加入白名单的次数。</summary>
    public long TotalAccepted { get; private set; }

    /// <summary>已在白名单中的次数。</summary>
    public long TotalDuplicates { get; private set; }

    /// <summary>无法识别或被「仅公网」过滤的次数。</summary>
    public long TotalIgnored { get; private set; }

    public DateTime? LastCollectAt { get; private set; }
    public string LastCollectedIp { get; private set; } = string.Empty;

    /// <summary>在 http://+:{port}/ 上启动监听；失败时返回说明，不抛异常。已在运行则先停止。</summary>
    public Task<OperationResult> StartAsync(int port, string token, string apiToken, bool trustXForwardedFor, bool publicOnly)
    {
        Stop();
        var listener = new HttpListener();
        try
        {
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
        }
        catch (Exception ex)
        {
            try { listener.Close(); } catch { }
            LogFile.Write("HTTP 采集启动失败: " + ex);
            var code = (ex as HttpListenerException)?.ErrorCode;
            return Task.FromResult(OperationResult.Fail(code switch
            {
                // Windows 的共享冲突 / 已存在；Linux 上为 errno EADDRINUSE。
                32 or 183 or 98 => $"端口 {port} 已被占用，HTTP 采集无法启动。",
                // Windows 的拒绝访问；Linux 上为 errno EACCES。
                5 or 13 => $"没有权限监听端口 {port}，请以管理员身份运行。",
                _ => $"HTTP 采集启动失败（端口 {port}）：{ex.Message}",
            }));
        }

        lock (_gate)
        {
            _token = token ?? string.Empty;
            _apiToken = apiToken ?? string.Empty;
            _trustXForwardedFor = trustXForwardedFor;
            _publicOnly = publicOnly;
            _listener = listener;
            Port = port;
        }
        _ = AcceptLoopAsync(listener);
        StatusChanged?.Invoke();
        return Task.FromResult(OperationResult.Ok($"HTTP 白名单采集已启动，端口 {port}。"));
    }

    /// <summary>停止监听并立即释放端口。</summary>
    public void Stop()
    {
        HttpListener? listener;
        lock (_gate)
        {
            listener = _listener;
            _listener = null;
        }
        if (listener == null) return;
        try { listener.Close(); } catch { }
        StatusChanged?.Invoke();
    }

    public void Dispose() => Stop();

    /// <summary>站长粘贴到网页中的一行采集代码。</summary>
    public static string BuildCollectCode(string host, int port, string token) =>
        $"<script src=\"http://{host}:{port}/c/collect.js?token={token}\" async></script>";

    /// <summary>为采集端口建立一条 Windows 防火墙入站放行规则（先删同名旧规则），返回 netsh 的输出。</summary>
    public static string EnsureWindowsFirewallRule(int port)
    {
        var removed = RunNetsh($"advfirewall firewall delete rule name=\"{FirewallRuleName}\"", out var found);
        if (!found) return removed;
        return RunNetsh($"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={port}", out _);
    }

    /// <summary>删除采集端口的 Windows 防火墙规则，记录并返回 netsh 的输出。</summary>
    public static string RemoveWindowsFirewallRule()
    {
        var msg = RunNetsh($"advfirewall firewall delete rule name=\"{FirewallRuleName}\"", out _);
        LogFile.Write("删除采集端口防火墙规则: " + msg);
        return msg;
    }

    private static string RunNetsh(string arguments, out bool found)
    {
        found = true;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return $"netsh 退出码 {process.ExitCode}: {output.Trim()}";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            found = false;
            return "未找到 netsh，已跳过 Windows 防火墙规则。";
        }
        catch (Exception ex)
        {
            return "运行 netsh 失败: " + ex.Message;
        }
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                // Stop 关闭监听时 GetContextAsync 抛出，循环随之结束。
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var query = request.QueryString;
            string token, apiToken;
            lock (_gate)
            {
                token = _token;
                apiToken = _apiToken;
            }

            switch (request.Url?.AbsolutePath)
            {
                case "/c/ping":
                    Respond(context, 200, "text/plain; charset=utf-8", "pong");
                    break;
                case "/c/collect.js":
                    if (!TokenMatches(token, query["token"])) { Respond(context, 403, "text/plain; charset=utf-8", "forbidden"); break; }
                    var (ip, result) = Collect(CallerAddress(request));
                    Respond(context, 200, "application/javascript; charset=utf-8",
                        $"/* Bastion 白名单采集 */ window.BastionCollect = {{ ip: \"{ip}\", result: \"{result}\" }};");
                    break;
                case "/api/collect":
                    if (!TokenMatches(token, query["token"])) { Respond(context, 403, "application/json", "{\"ok\":false,\"error\":\"forbidden\"}"); break; }
                    RespondJson(context, Collect(CallerAddress(request)));
                    break;
                case "/api/whitelist":
                    if (!TokenMatches(apiToken, query["token"])) { Respond(context, 403, "application/json", "{\"ok\":false,\"error\":\"forbidden\"}"); break; }
                    if (!IPAddress.TryParse(query["ip"] ?? string.Empty, out var given)) { Respond(context, 400, "application/json", "{\"ok\":false,\"error\":\"invalid ip\"}"); break; }
                    RespondJson(context, Collect(given));
                    break;
                default:
                    Respond(context, 404, "text/plain; charset=utf-8", "not found");
                    break;
            }
        }
        catch (Exception ex)
        {
            LogFile.Write("HTTP 采集请求处理失败: " + ex.Message);
            try { context.Response.Abort(); } catch { }
        }
    }

    /// <summary>访客地址：信任 X-Forwarded-For 时取其第一个地址，否则取连接的远端地址。</summary>
    private IPAddress? CallerAddress(HttpListenerRequest request)
    {
        bool trust;
        lock (_gate) trust = _trustXForwardedFor;
        var forwarded = request.Headers["X-Forwarded-For"];
        if (trust && !string.IsNullOrWhiteSpace(forwarded))
            return IPAddress.TryParse(forwarded.Split(',')[0].Trim(), out var first) ? first : null;
        return request.RemoteEndPoint?.Address;
    }

    /// <summary>把地址加入白名单（来源 1），返回规范化的地址文本与结果 added / duplicate / ignored。</summary>
    private (string Ip, string Result) Collect(IPAddress? address)
    {
        var ip = address?.ToString() ?? string.Empty;
        bool publicOnly;
        lock (_gate) publicOnly = _publicOnly;

        IpRecord? added = null;
        var ignored = address == null || (publicOnly && !SystemInfo.IsPublicIp(address));
        if (!ignored)
        {
            try
            {
                added = _store.AddSingleIp(1u, ip, 1u);
            }
            catch (Exception ex)
            {
                LogFile.Write("HTTP 采集加入白名单失败: " + ip + " " + ex.Message);
                ignored = true;
            }
        }

        lock (_gate)
        {
            if (ignored) TotalIgnored++;
            else
            {
                if (added != null) TotalAccepted++;
                else TotalDuplicates++;
                LastCollectedIp = ip;
                LastCollectAt = DateTime.Now;
            }
        }

        if (added != null) IpCollected?.Invoke(ip);
        StatusChanged?.Invoke();
        return (ip, ignored ? "ignored" : added != null ? "added" : "duplicate");
    }

    private static bool TokenMatches(string expected, string? given) =>
        expected.Length > 0 && string.Equals(expected, given, StringComparison.Ordinal);

    private static void RespondJson(HttpListenerContext context, (string Ip, string Result) collected) =>
        Respond(context, 200, "application/json",
            $"{{\"ok\":true,\"ip\":\"{collected.Ip}\",\"result\":\"{collected.Result}\"}}");

    private static void Respond(HttpListenerContext context, int status, string contentType, string body)
    {
        var response = context.Response;
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.AddHeader("Access-Control-Allow-Origin", "*");
        response.AddHeader("Cache-Control", "no-store");
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }
}
