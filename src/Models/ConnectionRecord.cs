namespace BastionFirewall.Models;

/// <summary>一条 TCP 连接（连接明细表的一行）。</summary>
public sealed class ConnectionEntry
{
    public string LocalEndpoint { get; set; } = string.Empty;
    public string RemoteEndpoint { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public string? ProcessName { get; set; }
}

/// <summary>同一远端 IP 的连接汇总。</summary>
public sealed class ConnectionRecord
{
    public string RemoteIp { get; set; } = string.Empty;
    public string IpFamilyText { get; set; } = string.Empty;
    public string Protocol { get; set; } = "TCP";
    public int Count { get; set; }
    /// <summary>本地端口，逗号分隔。</summary>
    public string LocalPorts { get; set; } = string.Empty;
    /// <summary>所属进程名，逗号分隔。</summary>
    public string? ProcessName { get; set; }
    public DateTime LastRefresh { get; set; }
    public List<ConnectionEntry> Connections { get; set; } = new();
}

/// <summary>一次连接快照：按连接数从多到少排列。</summary>
public sealed class ConnectionSnapshot
{
    public List<ConnectionRecord> Items { get; set; } = new();
    public DateTime TakenAt { get; set; }
    public int IpCount => Items.Count;
}

/// <summary>断开某 IP 全部连接的结果。</summary>
public sealed class DisconnectResult
{
    public int Disconnected { get; set; }
    public int Failed { get; set; }
    public string? Error { get; set; }
}
