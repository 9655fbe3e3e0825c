using Bastion.Firewall;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 5.
public sealed class DriverService
{
    public Task<DriverStateInfo> QueryStateAsync() => throw new NotImplementedException();
    public Task<BastionStatus?> GetStatusAsync() => throw new NotImplementedException();
    public bool TryExecute<T>(Func<BastionClient, T> action, out T value, out string? error) => throw new NotImplementedException();
    public Task<OperationResult> SyncAllAsync(BastionConfig config, List<BastionIpKey> protectedKeys, IpRecord[] whitelist, IpRecord[] blacklist,
        PortRecord[] ports, IReadOnlyList<int> honeypots, Action<IReadOnlyList<BastionEvent>>? residualHandler = null) => throw new NotImplementedException();
    public Task<OperationResult> PushConfigAsync(BastionConfig config) => throw new NotImplementedException();
    public OperationResult Install(string sysPath, bool autoStart) => throw new NotImplementedException();
    public OperationResult Start() => throw new NotImplementedException();
    public OperationResult Stop() => throw new NotImplementedException();
    public OperationResult Uninstall() => throw new NotImplementedException();
    public static BastionIpEntry ToEntry(IpRecord record) => throw new NotImplementedException();
    public Task<OperationResult> AddIpsAsync(uint listType, List<BastionIpEntry> entries) => throw new NotImplementedException();
    public Task<OperationResult> DelIpsAsync(uint listType, List<BastionIpEntry> entries) => throw new NotImplementedException();
    public Task<OperationResult> ClearListAsync(uint listType) => throw new NotImplementedException();
    public Task<OperationResult> SetPortsAsync(List<int> ports, IReadOnlyList<int> honeypots) => throw new NotImplementedException();
    public Task<OperationResult> SetLocalIpsAsync(List<BastionIpKey> keys) => throw new NotImplementedException();
}
