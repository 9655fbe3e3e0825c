namespace BastionFirewall.Models;

/// <summary>托盘行为。</summary>
public sealed class TraySettings
{
    public bool CloseToTray { get; set; }
    public bool StartMinimizedToTray { get; set; }
    public bool TrayBalloonNotify { get; set; } = true;
}

/// <summary>config.json 中的程序设置（ConfigStore.Settings）。Policy、Collector、Tray 不为 null。</summary>
public sealed class AppSettings
{
    public bool PolicyEnabled { get; set; }
    public bool AutoRestorePolicy { get; set; } = true;
    public bool AutoEnsureRecommendedPorts { get; set; } = true;
    public bool AutoWhitelistLocalIps { get; set; } = true;
    public bool AutoCheckUpdate { get; set; } = true;
    /// <summary>更新清单地址。</summary>
    public string UpdateUrl { get; set; } = "https://update.example/update/fhq.json";
    public SecurityPolicy Policy { get; set; } = SecurityPolicy.CreateDefault();
    public CollectorConfig Collector { get; set; } = new();
    public TraySettings Tray { get; set; } = new();
}
