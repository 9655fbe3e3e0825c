using BastionFirewall.Models;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 6.
public sealed class HttpCollector : IDisposable
{
    public HttpCollector(ConfigStore store) { }
    public event Action<string>? IpCollected;
    public event Action? StatusChanged;
    public bool IsRunning => false;
    public int Port { get; private set; }
    public long TotalAccepted { get; private set; }
    public long TotalDuplicates { get; private set; }
    public long TotalIgnored { get; private set; }
    public DateTime? LastCollectAt { get; private set; }
    public string LastCollectedIp { get; private set; } = string.Empty;
    public Task<OperationResult> StartAsync(int port, string token, string apiToken, bool trustXForwardedFor, bool publicOnly) => throw new NotImplementedException();
    public void Stop() { }
    public void Dispose() { }
    public static string BuildCollectCode(string host, int port, string token) => throw new NotImplementedException();
    public static string EnsureWindowsFirewallRule(int port) => throw new NotImplementedException();
    public static string RemoveWindowsFirewallRule() => throw new NotImplementedException();
}
