/*
 * Backs the HTTP collector settings dialog by holding editable copies of the stored collector
 * settings, deriving the shareable collect code and whitelist API URL from them, and writing them
 * back on apply. The constructor seeds fields from the saved config, subscribes to the running
 * collector's events, and reads its counters once. Port, host and token setters re-raise change
 * notifications for the derived strings so bound previews stay current. ApplyAsync validates
 * first, then either stops the collector and saves, or hands the config to the services layer.
 * Dispose must be called to detach the collector event handlers.
 */
using System;
using System.Threading.Tasks;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;

namespace BastionFirewall.ViewModels;

/// <summary>
/// HTTP 采集设置对话框。用户把监听页面发给访客访问，
/// 从而把访客 IP 自动放行（自动检测本机 IP，客户点了就是自己的 IP）。
/// </summary>
public sealed class CollectorDialogViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;
    private string _portText;
    private string _token;
    private string _apiToken;
    private string _hostText;
    private bool _enabled;
    private bool _trustXForwardedFor;
    private bool _publicOnly;
    private string _statusKind = "stopped";
    private string _statusText = "已停止";
    private string _collectedText = "尚未采集";
    private string _lastCollectedText = string.Empty;

    public CollectorDialogViewModel(AppServices services)
    {
        _services = services;
        var cfg = services.Store.Settings.Collector;
        _portText = cfg.Port.ToString();
        _token = cfg.Token;
        // A blank stored API token is replaced here by a fresh one, but it is only saved once
        // ApplyAsync succeeds.
        _apiToken = string.IsNullOrWhiteSpace(cfg.ApiToken)
            ? CollectorConfig.CreateToken()
            : cfg.ApiToken;
        _hostText = string.IsNullOrWhiteSpace(cfg.PublicHost)
            ? SystemInfo.GetPrimaryLanIp()
            : cfg.PublicHost;
        // The switch shows as on whenever the collector is already running, even if the stored
        // config says disabled.
        _enabled = cfg.Enabled || services.Collector.IsRunning;
        _trustXForwardedFor = cfg.TrustXForwardedFor;
        _publicOnly = cfg.PublicOnly;

        GenerateTokenCommand = new RelayCommand(() =>
        {
            Token = CollectorConfig.CreateToken();
            ToastService.Info("已生成新的采集 Token。");
        });
        DetectHostCommand = new RelayCommand(() =>
        {
            HostText = SystemInfo.GetPrimaryLanIp();
            ToastService.Info("已自动检测本机 LAN IP：" + HostText);
        });
        CopyCodeCommand = new RelayCommand(() => CopyText(CollectCode, "采集代码"));
        GenerateApiTokenCommand = new RelayCommand(() =>
        {
            ApiToken = CollectorConfig.CreateToken();
            ToastService.Info("已生成新的接口 Token。");
        });
        CopyApiTokenCommand = new RelayCommand(() => CopyText(ApiToken, "接口 Token"));
        CopyApiUrlCommand = new RelayCommand(() => CopyText(ApiExampleText, "加白接口地址"));
        CopyTokenCommand = new RelayCommand(() => CopyText(Token, "Token"));

        _services.Collector.StatusChanged += OnCollectorStatusChanged;
        _services.Collector.IpCollected += OnIpCollected;
        RefreshStatus();
    }

    public RelayCommand GenerateTokenCommand { get; }
    public RelayCommand DetectHostCommand { get; }
    public RelayCommand CopyCodeCommand { get; }
    public RelayCommand CopyTokenCommand { get; }
    public RelayCommand GenerateApiTokenCommand { get; }
    public RelayCommand CopyApiTokenCommand { get; }
    public RelayCommand CopyApiUrlCommand { get; }

    /// <summary>
    /// Port and host feed all three derived strings, so each one is re-announced; Token only feeds
    /// CollectCode and ApiToken only feeds ApiExampleText.
    /// </summary>
    public string PortText { get => _portText; set { if (SetProperty(ref _portText, value)) { OnPropertyChanged(nameof(CollectCode)); OnPropertyChanged(nameof(ApiUrlText)); OnPropertyChanged(nameof(ApiExampleText)); } } }

    public string Token { get => _token; set { if (SetProperty(ref _token, value)) { OnPropertyChanged(nameof(CollectCode)); } } }

    public string ApiToken { get => _apiToken; set { if (SetProperty(ref _apiToken, value)) { OnPropertyChanged(nameof(ApiExampleText)); } } }

    public string ApiUrlText
    {
        get
        {
            // An unparsable port gives 0, which falls back to 18080 for display. PortText "abc"
            // shows port 18080 in the URL while Validate still rejects it; "70000" parses above 0,
            // so it is shown as typed and only Validate catches it.
            var port = ParsePort();
            var host = string.IsNullOrWhiteSpace(HostText) ? SystemInfo.GetPrimaryLanIp() : HostText.Trim();
            // Only this URL falls back to the loopback address when no LAN IP is found;
            // CollectCode passes the empty host on unchanged.
            if (string.IsNullOrWhiteSpace(host))
            {
                host = "127.0.0.1";
            }

            return "http://" + host + ":" + (port > 0 ? port : 18080) + "/api/whitelist";
        }
    }

    public string ApiExampleText
    {
        get
        {
            var token = string.IsNullOrWhiteSpace(ApiToken) ? "<接口Token>" : ApiToken.Trim();
            return ApiUrlText + "?token=" + token + "&ip=1.2.3.4";
        }
    }

    public string HostText { get => _hostText; set { if (SetProperty(ref _hostText, value)) { OnPropertyChanged(nameof(CollectCode)); OnPropertyChanged(nameof(ApiUrlText)); OnPropertyChanged(nameof(ApiExampleText)); } } }

    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }

    public bool TrustXForwardedFor { get => _trustXForwardedFor; set => SetProperty(ref _trustXForwardedFor, value); }

    public bool PublicOnly { get => _publicOnly; set => SetProperty(ref _publicOnly, value); }

    public string StatusKind { get => _statusKind; private set => SetProperty(ref _statusKind, value); }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public string CollectedText { get => _collectedText; private set => SetProperty(ref _collectedText, value); }

    public string LastCollectedText { get => _lastCollectedText; private set => SetProperty(ref _lastCollectedText, value); }

    public string CollectCode
    {
        get
        {
            var port = ParsePort();
            var host = string.IsNullOrWhiteSpace(HostText) ? SystemInfo.GetPrimaryLanIp() : HostText.Trim();
            return HttpCollector.BuildCollectCode(host, port > 0 ? port : 18080,
                string.IsNullOrWhiteSpace(Token) ? "<token>" : Token.Trim());
        }
    }

    public int ParsePort()
    {
        // Returns 0 for empty, non-numeric or out-of-int-range text; callers treat 0 as invalid.
        return int.TryParse(PortText, out var port) ? port : 0;
    }

    public CollectorConfig BuildConfig()
    {
        return new CollectorConfig
        {
            Enabled = Enabled,
            Port = ParsePort(),
            Token = (Token ?? string.Empty).Trim(),
            ApiToken = string.IsNullOrWhiteSpace(ApiToken) ? CollectorConfig.CreateToken() : ApiToken.Trim(),
            PublicHost = (HostText ?? string.Empty).Trim(),
            TrustXForwardedFor = TrustXForwardedFor,
            PublicOnly = PublicOnly,
        };
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one error message is
    /// reported at a time.
    /// </summary>
    public bool Validate(out string error)
    {
        error = null;
        var port = ParsePort();
        if (port < 1 || port > 65535)
        {
            error = "监听端口无效，请输入 1~65535 之间的数字。";
            return false;
        }

        var token = (Token ?? string.Empty).Trim();
        // Both tokens must be exactly 32 hex characters after trimming, matching what the
        // regenerate buttons are expected to produce.
        if (token.Length != 32 || !IsHex(token))
        {
            error = "采集 Token 必须是 32 位十六进制字符串，请点击「重新生成」。";
            return false;
        }

        var apiToken = (ApiToken ?? string.Empty).Trim();
        if (apiToken.Length != 32 || !IsHex(apiToken))
        {
            error = "接口 Token 必须是 32 位十六进制字符串，请点击「重新生成」。";
            return false;
        }

        // The comparison ignores case, so the same hex value in upper and lower case still counts
        // as a duplicate.
        if (string.Equals(apiToken, token, StringComparison.OrdinalIgnoreCase))
        {
            error = "接口 Token 不能与采集 Token 相同，请点击「重新生成」。";
            return false;
        }

        return true;
    }

    private static bool IsHex(string text)
    {
        // An empty string returns true here, but Validate's length check rejects empty tokens
        // before this is reached.
        foreach (var ch in text)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    public async Task<OperationResult> ApplyAsync()
    {
        if (!Validate(out var error))
        {
            ToastService.Error(error);
            return OperationResult.Fail(error);
        }

        // The config is built only after validation, so the saved port is always between 1 and
        // 65535.
        var config = BuildConfig();

        if (!Enabled)
        {
            // 只保存配置并停止采集。
            await _services.StopCollectorAsync(true, false);
            _services.Store.UpdateSettings(c => c.Collector = config, false);
            ToastService.Success("已保存配置并停止 HTTP 采集。");
            return OperationResult.Ok("已停止 HTTP 采集。");
        }

        var result = await _services.ApplyCollectorConfigAsync(config, true);
        // On failure the status lines are left as they were; the returned result carries the
        // reason to the caller.
        if (result.Success)
        {
            RefreshStatus();
        }

        return result;
    }

    public async Task StopAsync()
    {
        await _services.StopCollectorAsync(true, false);
        // Only the Enabled flag is written to the store; other unsaved edits in the dialog are not
        // persisted.
        _services.Store.UpdateSettings(c => c.Collector.Enabled = false, false);
        Enabled = false;
        RefreshStatus();
        ToastService.Info("HTTP 采集已停止。");
    }

    private void OnCollectorStatusChanged()
    {
        // 事件可能来自后台线程，统一切回 UI 线程刷新。
        UiThread.Post(RefreshStatus);
    }

    private void OnIpCollected(string ip)
    {
        // The collected IP argument is not used; the refresh reads the latest IP and counters from
        // the collector itself.
        UiThread.Post(RefreshStatus);
    }

    public void RefreshStatus()
    {
        var collector = _services.Collector;
        if (collector.IsRunning)
        {
            StatusKind = "running";
            StatusText = "采集中 · 端口 " + collector.Port;
            // The three counters are read from the collector as separate values each time, so the
            // totals shown are a fresh snapshot.
            CollectedText = "已采集 " + collector.TotalAccepted + " 个 IP（重复/已在白名单 "
                + collector.TotalDuplicates + " 个，忽略 " + collector.TotalIgnored + " 个）";
            LastCollectedText = collector.LastCollectAt.HasValue
                ? "最近采集：" + collector.LastCollectedIp + "  " + collector.LastCollectAt.Value.ToString("HH:mm:ss")
                : "等待访客访问采集页面…";
        }
        else
        {
            StatusKind = "stopped";
            StatusText = "已停止";
            CollectedText = "采集服务未运行";
            LastCollectedText = string.Empty;
        }
    }

    private static void CopyText(string text, string what)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The task is discarded on purpose; CopyTextAsync catches its own exceptions and reports
        // them as toasts.
        _ = CopyTextAsync(text, what);
    }

    private static async Task CopyTextAsync(string text, string what)
    {
        try
        {
            var ok = await ClipboardHelper.SetTextAsync(text);
            if (ok)
            {
                ToastService.Success(what + "已复制到剪贴板。");
            }
            else
            {
                ToastService.Warning(what + "复制失败，请手动选择复制。");
            }
        }
        catch (Exception ex)
        {
            ToastService.Error("复制失败：" + ex.Message);
        }
    }

    public void Dispose()
    {
        // Each unsubscribe has its own try so a failure on the first still lets the second run;
        // without these the collector would keep posting refreshes to a closed dialog.
        try
        {
            _services.Collector.StatusChanged -= OnCollectorStatusChanged;
        }
        catch
        {
        }

        try
        {
            _services.Collector.IpCollected -= OnIpCollected;
        }
        catch
        {
        }
    }
}
