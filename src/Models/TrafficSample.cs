/*
 * A plain data point pairing a timestamp with inbound, outbound and blocked packet rates.
 */
namespace BastionFirewall.Models;

/// <summary>每秒一次的包速采样（仪表盘曲线的一个点）。</summary>
public sealed class TrafficSample
{
    public DateTime Time { get; set; }
    public double InboundPps { get; set; }
    public double OutboundPps { get; set; }
    public double BlockedPps { get; set; }
}
