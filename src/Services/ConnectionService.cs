using BastionFirewall.Models;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 7.
public sealed class ConnectionService
{
    public Task<ConnectionSnapshot> GetSnapshotAsync() => throw new NotImplementedException();
    public Task<DisconnectResult> DisconnectAsync(string ip) => throw new NotImplementedException();
}
