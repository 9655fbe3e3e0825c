using System.ComponentModel;
using System.Net;
using Bastion.Firewall;
using BastionFirewall.Models;
using BastionFirewall.Services;

namespace BastionFirewall.Tests;

/// <summary>The driver's jobs against the stand-in service control manager and device.</summary>
public class DriverTests
{
    private static string MakeSysFile()
    {
        var path = Path.Combine(TestEnvironment.DataDir, "BastionFw-" + Guid.NewGuid().ToString("N") + ".sys");
        File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A });
        return path;
    }

    private static async Task<T> WaitFor<T>(Func<T> read, Func<T, bool> done, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var value = read();
        while (!done(value) && DateTime.UtcNow < until)
        {
            await Task.Delay(50);
            value = read();
        }
        return value;
    }

    private static T Device<T>(DriverService driver, Func<BastionClient, T> call)
    {
        Assert.True(driver.TryExecute(call, out var value, out var error), error);
        return value;
    }

    private static IpRecord Ip(string ip, uint source = 0) => new() { Ip = ip, Source = source };

    private static BastionEvent Event(string ip, uint type, uint reason) =>
        new() { Type = type, Reason = reason, Key = BastionIpKey.From(IPAddress.Parse(ip)), LocalPort = 3389, RemotePort = 50000 };

    [Fact]
    public async Task FullSync_SendsEveryBatch_ReplacesOldLists_AndHandsOverEventsReadBetweenBatches()
    {
        var driver = new DriverService();
        Assert.True(driver.Install(MakeSysFile(), false).Success);
        try
        {
            Assert.True(driver.Start().Success);
            BastionDeviceStandIn.QueueEvent(Event("198.51.100.9", 1, 1));
            var white = Enumerable.Range(0, BastionIoctl.MaxIpsPerCall * 2 + 3).Select(i => Ip($"10.1.{i / 256}.{i % 256}")).ToArray();
            var black = new[] { Ip("198.51.100.7", 2), Ip("2001:db8::7") };
            var residual = new List<BastionEvent>();
            var config = SecurityPolicy.CreateDefault().ToBastionConfig(true);
            config.RateLimitPer10s = 77;

            var res = await driver.SyncAllAsync(config, new List<BastionIpKey> { BastionIpKey.From(IPAddress.Parse("192.168.1.5")) },
                white, black, new[] { new PortRecord { Port = 3389 }, new PortRecord { Port = 443 } }, new[] { 2222 }, residual.AddRange);

            Assert.True(res.Success, res.Message);
            Assert.Equal("配置已同步到驱动。", res.Message);
            var counts = Device(driver, c => c.GetListCounts());
            Assert.Equal((uint)white.Length, counts.WhitelistCount);
            Assert.Equal(2u, counts.BlacklistCount);
            var ports = Device(driver, c => c.GetPorts());
            Assert.Equal(new[] { 443, 3389 }, ports.AllowedPorts);
            Assert.Equal(new[] { 2222 }, ports.HoneypotPorts);
            var sent = Device(driver, c => c.GetConfig());
            Assert.Equal(1u, sent.PolicyEnabled);
            Assert.Equal(77u, sent.RateLimitPer10s);
            Assert.Equal("198.51.100.9", Assert.Single(residual).Key.ToString());

            // A second full sync replaces what the device held, it does not add to it.
            res = await driver.SyncAllAsync(config, new List<BastionIpKey>(), new[] { Ip("10.9.9.9") }, Array.Empty<IpRecord>(),
                Array.Empty<PortRecord>(), Array.Empty<int>());
            Assert.True(res.Success, res.Message);
            counts = Device(driver, c => c.GetListCounts());
            Assert.Equal((1u, 0u), (counts.WhitelistCount, counts.BlacklistCount));
            Assert.Empty(Device(driver, c => c.GetPorts()).AllowedPorts);
        }
        finally
        {
            driver.Uninstall();
        }
    }

    [Fact]
    public async Task ServiceControl_ReportsStateAndTheWin32Reason()
    {
        var driver = new DriverService();
        var state = await driver.QueryStateAsync();
        Assert.False(state.ServiceInstalled);
        var notInstalled = driver.Start();
        Assert.False(notInstalled.Success);
        Assert.Contains(new Win32Exception(1060).Message, notInstalled.Message);
        Assert.False(driver.Install(Path.Combine(TestEnvironment.DataDir, "missing.sys"), false).Success);

        Assert.True(driver.Install(MakeSysFile(), true).Success);
        try
        {
            state = await driver.QueryStateAsync();
            Assert.True(state.ServiceInstalled);
            Assert.False(state.Running);
            Assert.False(state.DeviceAvailable);
            Assert.Equal(2u, state.StartType);
            Assert.Equal(AppPaths.InstalledDriverPath, state.ImagePath);
            Assert.True(File.Exists(AppPaths.InstalledDriverPath));
            Assert.False(string.IsNullOrEmpty(state.DisplayName));
            Assert.Null(await driver.GetStatusAsync());
            Assert.False(driver.TryExecute(c => c.GetConfig(), out _, out var error));
            Assert.Contains(new Win32Exception(2).Message, error);
            Assert.False((await driver.PushConfigAsync(default)).Success);

            var again = driver.Install(MakeSysFile(), false);
            Assert.False(again.Success);
            Assert.Contains(new Win32Exception(1073).Message, again.Message);

            Assert.True(driver.Start().Success);
            Assert.True(driver.Start().Success);   // already running counts as started
            state = await driver.QueryStateAsync();
            Assert.True(state.Running && state.DeviceAvailable);
            Assert.Equal(BastionIoctl.ProtocolVersion, (await driver.GetStatusAsync())?.ProtocolVersion);
        }
        finally
        {
            Assert.True(driver.Uninstall().Success);
        }
        Assert.False((await driver.QueryStateAsync()).ServiceInstalled);
        Assert.False(driver.Uninstall().Success);
    }

    [Fact]
    public async Task EventPump_StopsAndReportsWhenReadsKeepFailing()
    {
        var services = AppServices.Create();
        string? reason = null;
        void OnFailed(string r) => reason = r;
        services.Events.PollFailed += OnFailed;
        try
        {
            services.Events.Start();   // no driver: every READ_EVENTS fails
            Assert.True(services.Events.IsRunning);
            await WaitFor(() => services.Events.IsRunning, running => !running);
            Assert.False(services.Events.IsRunning);
            Assert.Contains(new Win32Exception(2).Message, reason);
        }
        finally
        {
            services.Events.PollFailed -= OnFailed;
            services.Events.Stop();
        }
    }
}
