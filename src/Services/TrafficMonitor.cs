using BastionFirewall.Models;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 8.
public sealed class TrafficSnapshot
{
    public double InboundPps { get; init; }
    public double OutboundPps { get; init; }
    public double BlockedPps { get; init; }
    public ulong TotalPacketsIn { get; init; }
    public ulong TotalPacketsOut { get; init; }
    public ulong TotalBlockedPackets { get; init; }
    public ulong HourBlockedPackets { get; init; }
    public bool DriverAvailable { get; init; }
}

public sealed class TrafficMonitor : IDisposable
{
    public TrafficMonitor(DriverService driver) { }
    public static bool SimulatedMode { get; set; }
    public event Action? Updated;
    public void Start() { }
    public void Stop() { }
    public TrafficSnapshot GetSnapshot() => new();
    public IReadOnlyList<TrafficSample> GetHistory() => Array.Empty<TrafficSample>();
    public void Dispose() { }
}
