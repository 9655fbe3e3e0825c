using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BastionFirewall.Services;

namespace BastionFirewall.Tests;

public class ConnectionServiceTests
{
    [Fact]
    public async Task LoopbackConnectionIsListedByRemoteIpAndDisconnected()
    {
        var connections = AppServices.Create().Connections;
        // Port 0 lets the OS pick a free port; the real number is read back from LocalEndpoint
        // once the listener has started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var source = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            source.Connect(IPAddress.Loopback, port);
            // The using keeps the server end of the connection open until the block ends, so it is
            // still present when the snapshots are taken.
            using var accepted = listener.AcceptTcpClient();
            int sourcePort = ((IPEndPoint)source.Client.LocalEndPoint!).Port;

            var snapshot = await connections.GetSnapshotAsync();
            // Other programs on this machine may hold connections from 127.0.0.2 too: look for this one.
            var record = Assert.Single(snapshot.Items, r => r.RemoteIp == "127.0.0.2");
            // Count must equal the number of connection entries grouped under the address.
            Assert.Equal(("IPv4", record.Connections.Count), (record.IpFamilyText, record.Count));
            // LocalPorts is a ", "-joined string, so splitting it finds the listener's port among
            // any others.
            Assert.Contains(port.ToString(), record.LocalPorts.Split(", "));
            Assert.Contains(Process.GetCurrentProcess().ProcessName, record.ProcessName);
            var entry = Assert.Single(record.Connections, c => c.RemoteEndpoint == "127.0.0.2:" + sourcePort);
            Assert.Equal(("127.0.0.1:" + port, "ESTABLISHED"), (entry.LocalEndpoint, entry.State));
            Assert.Equal(Environment.ProcessId, entry.ProcessId);
            Assert.Equal(snapshot.Items.Count, snapshot.IpCount);
            // Comparing with a stable descending sort of the same list proves Items is ordered by
            // Count, largest first, with ties kept in place.
            Assert.Equal(snapshot.Items.OrderByDescending(r => r.Count).Select(r => r.RemoteIp), snapshot.Items.Select(r => r.RemoteIp));
            // Wildcard addresses, as listening sockets report them, must never appear as remote
            // IPs.
            Assert.DoesNotContain(snapshot.Items, r => r.RemoteIp is "0.0.0.0" or "::");

            // At least one connection must be killed; if none is, Error becomes the assertion
            // message.
            var result = await connections.DisconnectAsync("127.0.0.2");
            Assert.True(result.Disconnected >= 1, result.Error);
            var after = await connections.GetSnapshotAsync();
            Assert.DoesNotContain(after.Items.Where(r => r.RemoteIp == "127.0.0.2").SelectMany(r => r.Connections),
                c => c.RemoteEndpoint == "127.0.0.2:" + sourcePort);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion throws.
            listener.Stop();
        }
    }

    [Fact]
    public async Task Ipv6IsListedButNotDisconnectedAndBadAddressFails()
    {
        var connections = AppServices.Create().Connections;
        var listener = new TcpListener(IPAddress.IPv6Loopback, 0);
        listener.Start();
        // The client is left unbound, so its remote address on the server side is ::1.
        using var source = new TcpClient(AddressFamily.InterNetworkV6);
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            source.Connect(IPAddress.IPv6Loopback, port);
            using var accepted = listener.AcceptTcpClient();

            var record = Assert.Single((await connections.GetSnapshotAsync()).Items, r => r.RemoteIp == "::1");
            Assert.Equal("IPv6", record.IpFamilyText);
            // IPv6 local endpoints are written in brackets, e.g. [::1]:port.
            Assert.Contains(record.Connections, c => c.LocalEndpoint == "[::1]:" + port && c.ProcessId == Environment.ProcessId);

            var refused = await connections.DisconnectAsync("::1");
            // A refused IPv6 disconnect counts as zero disconnected and one failed, and the row is
            // still listed afterwards.
            Assert.Equal((0, 1), (refused.Disconnected, refused.Failed));
            Assert.Contains("IPv6", refused.Error);
            Assert.Contains((await connections.GetSnapshotAsync()).Items, r => r.RemoteIp == "::1");

            // An unparsable address also gives (0, 1) and a non-empty Error instead of throwing.
            var invalid = await connections.DisconnectAsync("not-an-ip");
            Assert.Equal((0, 1), (invalid.Disconnected, invalid.Failed));
            Assert.False(string.IsNullOrEmpty(invalid.Error));
        }
        finally
        {
            listener.Stop();
        }
    }
}
