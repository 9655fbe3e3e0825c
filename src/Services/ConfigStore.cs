using BastionFirewall.Models;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 4.
public sealed class ConfigStore : IDisposable
{
    public event EventHandler<IpListChangedEventArgs>? IpListChanged;
    public event EventHandler<PortsChangedEventArgs>? PortsChanged;

    public string? LoadWarning { get; private set; }
    public AppSettings Settings { get; private set; } = new();

    public int WhitelistCount => throw new NotImplementedException();
    public int BlacklistCount => throw new NotImplementedException();
    public int AutoBlacklistCount => throw new NotImplementedException();
    public int PortCount => throw new NotImplementedException();
    public int HoneypotCount => throw new NotImplementedException();

    public void Load() => throw new NotImplementedException();
    public void UpdateSettings(Action<AppSettings> change, bool persist = true) => throw new NotImplementedException();
    public List<int> GetRecommendedPorts() => throw new NotImplementedException();
    public void EnsureRecommendedPorts(out List<int> added) => throw new NotImplementedException();
    public IpRecord? AddSingleIp(uint listType, string ip, uint source) => throw new NotImplementedException();
    public IpAddResult AddIps(uint listType, IEnumerable<string> lines, uint source = 0, string? note = null) => throw new NotImplementedException();
    public int RemoveIps(uint listType, IEnumerable<string> ips) => throw new NotImplementedException();
    public int RemoveIps(uint listType, IEnumerable<IpRecord> records) => throw new NotImplementedException();
    public void ClearList(uint listType) => throw new NotImplementedException();
    public IpAddResult ImportList(uint listType, string path) => throw new NotImplementedException();
    public void ExportList(uint listType, string path) => throw new NotImplementedException();
    public IpRecord[] SnapshotWhitelist() => throw new NotImplementedException();
    public IpRecord[] SnapshotBlacklist() => throw new NotImplementedException();
    public PortRecord[] SnapshotPorts() => throw new NotImplementedException();
    public int[] SnapshotHoneypots() => throw new NotImplementedException();
    public PortAddResult AddPorts(IEnumerable<string> lines, string origin) => throw new NotImplementedException();
    public int RemovePorts(IEnumerable<int> ports) => throw new NotImplementedException();
    public bool AddHoneypot(int port) => throw new NotImplementedException();
    public bool RemoveHoneypot(int port) => throw new NotImplementedException();
    public int PruneProtectedBlacklist() => throw new NotImplementedException();
    public void ExportBundle(string path) => throw new NotImplementedException();
    public int ImportBundle(string path) => throw new NotImplementedException();
    public void Dispose() { }
}
