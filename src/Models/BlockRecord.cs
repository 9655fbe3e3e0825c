using System.Globalization;
using Bastion.Firewall;

namespace BastionFirewall.Models;

/// <summary>一条驱动拦截事件（拦截日志的一行）。</summary>
public sealed class BlockRecord
{
    public DateTime Time { get; set; }
    /// <summary>1 拦截，2 蜜罐，3 限速，4 连接数，5 自动拉黑，6 非拦截事件。</summary>
    public uint Type { get; set; }
    public string? Ip { get; set; }
    /// <summary>0 入站，1 出站。</summary>
    public uint Direction { get; set; }
    public int LocalPort { get; set; }
    public int RemotePort { get; set; }
    public uint Reason { get; set; }
    public uint ProcessId { get; set; }
    /// <summary>日志页按 IP 去重后写入的命中次数。</summary>
    public int Count { get; set; } = 1;

    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");

    public string? TypeText => Type switch
    {
        1u => "拦截",
        2u => "蜜罐",
        3u => "限速",
        4u => "连接数超限",
        5u => "自动拉黑",
        6u => "事件",
        _ => "未知"
    };

    public string? ReasonText => BastionReasonText.Describe(Reason);

    public string DirectionText => Direction == 1u ? "出站" : "入站";

    public string Detail => $"{DirectionText} {Ip}:{RemotePort} → 本地端口 {LocalPort}";

    public static BlockRecord From(BastionEvent ev) => new()
    {
        Time = ev.Time,
        Type = ev.Type,
        Ip = ev.Key.ToString(),
        Direction = ev.Direction,
        LocalPort = ev.LocalPort,
        RemotePort = ev.RemotePort,
        Reason = ev.Reason,
        ProcessId = ev.ProcessId
    };

    /// <summary>blocks.log 的一行：时间、类型、IP、方向、本地端口、远端端口、原因、进程ID，以制表符分隔。</summary>
    public string ToPersistLine() => string.Join("\t",
        Time.ToString("o", CultureInfo.InvariantCulture), Type, CsvText.Clean(Ip), Direction, LocalPort, RemotePort, Reason, ProcessId);

    /// <summary>读不出的行返回 null。</summary>
    public static BlockRecord? ParsePersistLine(string line)
    {
        var p = (line ?? string.Empty).Split('\t');
        if (p.Length != 8
            || !DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
            || !uint.TryParse(p[1], out var type)
            || !uint.TryParse(p[3], out var direction)
            || !int.TryParse(p[4], out var localPort)
            || !int.TryParse(p[5], out var remotePort)
            || !uint.TryParse(p[6], out var reason)
            || !uint.TryParse(p[7], out var pid))
            return null;
        return new BlockRecord
        {
            Time = time, Type = type, Ip = p[2], Direction = direction,
            LocalPort = localPort, RemotePort = remotePort, Reason = reason, ProcessId = pid
        };
    }

    /// <summary>列序同导出表头：时间,类型,IP,方向,本地端口,远端端口,原因,进程ID,详情。</summary>
    public string ToCsvRow() => CsvText.Row(TimeText, TypeText, Ip, DirectionText,
        LocalPort.ToString(), RemotePort.ToString(), ReasonText, ProcessId.ToString(), Detail);

    public string ToTxtRow() => $"{TimeText}  {TypeText}  {Ip}  {DirectionText}  本地端口 {LocalPort}  远端端口 {RemotePort}  {ReasonText}  PID {ProcessId}";
}
