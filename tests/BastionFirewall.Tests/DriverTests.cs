/*
 * Drives the driver service, and the AppServices that wraps it, through its life cycle: install,
 * start, full sync, incremental list changes, event reading, protection on and off, stop and
 * uninstall. Most tests get a started AppServices from StartDriverAsync and always pass it to
 * RemoveDriverAsync in finally, so the service registration does not carry into the next test.
 * Device(...) runs a call against the device so each test can compare what the device holds with
 * the store. List changes and events arrive asynchronously, so tests poll with WaitFor. Events are
 * injected with BastionDeviceStandIn.QueueEvent and come back through the event pump or the sync's
 * handover callback.
 */
using System.ComponentModel;
using System.Net;
using Bastion.Firewall;
using BastionFirewall.Models;
using BastionFirewall.Services;
using static BastionFirewall.Tests.TestEnvironment;

namespace BastionFirewall.Tests;

/// <summary>The driver's jobs against the stand-in service control manager and device.</summary>
public class DriverTests
{

    /// <summary>
    /// Reads once, then re-reads every 50 ms until done holds or the timeout passes. It returns the
    /// last value even on timeout, so the caller's Assert reports what was actually seen. Example:
    /// a count that reaches its target after 120 ms is read at about 0, 50, 100 and 150 ms and is
    /// returned on the fourth read.
    /// </summary>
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

    /// <summary>
    /// Source defaults to 0 and is passed only where a record's source matters.
    /// </summary>
    private static IpRecord Ip(string ip, uint source = 0) => new() { Ip = ip, Source = source };

    /// <summary>
    /// The ports are fixed at 3389 and 50000; an unparsable ip throws in IPAddress.Parse before the
    /// event exists.
    /// </summary>
    private static BastionEvent Event(string ip, uint type, uint reason) =>
        new() { Type = type, Reason = reason, Key = BastionIpKey.From(IPAddress.Parse(ip)), LocalPort = 3389, RemotePort = 50000 };

    [Fact]
    public async Task InstallAndStart_MakeTheDriverReady_AndTheFullSyncLeavesTheStoreInTheDevice()
    {
        var services = await StartDriverAsync();
        try
        {
            Assert.True(services.DriverReady);
            // The store's contents must already be in the device once StartDriverAsync returns,
            // because the full sync ran as part of starting.
            Assert.Equal("配置已同步到驱动。", services.LastSyncMessage);
            var driver = services.Driver;
            var counts = Device(driver, c => c.GetListCounts());
            // Device counts are uint, so they are cast to compare them with the store's int
            // counts.
            Assert.Equal((services.Store.WhitelistCount, services.Store.BlacklistCount), ((int)counts.WhitelistCount, (int)counts.BlacklistCount));
            var ports = Device(driver, c => c.GetPorts());
            // The device reports ports sorted, so the store's ports are ordered before comparing;
            // honeypots are handled the same way.
            Assert.Equal(services.Store.SnapshotPorts().Select(p => p.Port).Order(), ports.AllowedPorts);
            Assert.Equal(services.Store.SnapshotHoneypots().Order(), ports.HoneypotPorts);
            // The pushed config is the store's policy converted with the current PolicyEnabled
            // flag, so the flag travels inside the config.
            Assert.Equal(services.Store.Settings.Policy.ToBastionConfig(services.PolicyEnabled), Device(driver, c => c.GetConfig()));
            Assert.Contains(services.Logs.SnapshotOperations(), o => o.Action == "同步配置");
        }
        finally
        {
            await RemoveDriverAsync(services);
        }
    }

    [Fact]
    public async Task StartingAndStoppingProtection_SetsPolicyEnabledInTheDevice()
    {
        var services = await StartDriverAsync();
        try
        {
            var start = await services.StartPolicyAsync();
            Assert.True(start.Success, start.Message);
            Assert.True(services.PolicyEnabled);
            // Starting protection must change the device config, not just the in-memory flag;
            // stopping it sets the field back to 0.
            Assert.Equal(1u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);

            var stop = await services.StopPolicyAsync();
            Assert.True(stop.Success, stop.Message);
            Assert.False(services.PolicyEnabled);
            Assert.Equal(0u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
        }
        finally
        {
            await RemoveDriverAsync(services);
        }
    }

    [Fact]
    public async Task StoppingOrUninstallingTheDriver_EndsReadinessAndProtection()
    {
        var services = await StartDriverAsync();
        try
        {
            Assert.True((await services.StartPolicyAsync()).Success);
            // Stopping the driver also clears protection and stops the event pump, and after that
            // StartPolicyAsync refuses with the driver-not-running message.
            Assert.True((await services.StopDriverAsync()).Success);
            Assert.False(services.DriverReady);
            Assert.False(services.PolicyEnabled);
            Assert.False(services.Events.IsRunning);
            var refused = await services.StartPolicyAsync();
            Assert.False(refused.Success);
            Assert.Equal("驱动未运行或设备不可用，请先在「驱动管理」启动驱动。", refused.Message);

            Assert.True((await services.StartDriverAsync()).Success);
            Assert.True((await services.StartPolicyAsync()).Success);
            // Uninstall after a restart clears readiness and protection, and removes the service
            // registration as well.
            var removed = await services.UninstallDriverAsync();
            Assert.True(removed.Success, removed.Message);
            Assert.False(services.DriverReady);
            Assert.False(services.PolicyEnabled);
            Assert.False(services.DriverState.ServiceInstalled);
        }
        finally
        {
            await RemoveDriverAsync(services);
        }
    }

    [Fact]
    public async Task AnAddressAddedToTheWhitelist_ReachesTheDevice()
    {
        var services = await StartDriverAsync();
        const string ip = "198.51.100.44";
        try
        {
            // The store may already hold whitelist entries, so the test checks for a rise of
            // exactly one from this baseline.
            var before = Device(services.Driver, c => c.GetListCounts()).WhitelistCount;
            // List 1 is the one counted as WhitelistCount on the device.
            services.Store.AddIps(1, new[] { ip });
            // AddIps does not push synchronously, so the device count is polled until it rises by
            // one.
            var after = await WaitFor(() => Device(services.Driver, c => c.GetListCounts()).WhitelistCount, n => n == before + 1);
            Assert.Equal(before + 1, after);

            services.Store.RemoveIps(1, new[] { ip });
            Assert.Equal(before, await WaitFor(() => Device(services.Driver, c => c.GetListCounts()).WhitelistCount, n => n == before));
        }
        finally
        {
            // Removing again in finally keeps the address out of the store even if an assertion
            // failed before the first removal.
            services.Store.RemoveIps(1, new[] { ip });
            await RemoveDriverAsync(services);
        }
    }

    [Fact]
    public async Task AnAutoBlacklistEvent_LandsInTheBlacklistAndTheLogs_ExceptForAProtectedAddress()
    {
        var services = await StartDriverAsync();
        const string ip = "203.0.113.77";
        try
        {
            // The event pump must be running, because it is what turns queued events into
            // blacklist and log entries.
            Assert.True(services.Events.IsRunning);
            // The loopback event is queued first. It must end up in the block log but never in the
            // blacklist or the auto-blacklist operation log.
            BastionDeviceStandIn.QueueEvent(Event("127.0.0.1", 5, 3));
            BastionDeviceStandIn.QueueEvent(Event(ip, 5, 3));

            // The wait returns null if the record never appears, which the NotNull below then
            // reports.
            var record = await WaitFor(() => services.Store.SnapshotBlacklist().FirstOrDefault(r => r.Ip == ip), r => r != null);
            Assert.NotNull(record);
            // Records added from events carry source 2.
            Assert.Equal(2u, record.Source);
            Assert.Contains(services.Logs.SnapshotOperations(), o => o.Action == "自动拉黑" && o.Target == ip);
            Assert.Contains(services.Logs.SnapshotBlocks(), b => b.Ip == ip && b.Type == 5);
            Assert.Contains(services.Logs.SnapshotBlocks(), b => b.Ip == "127.0.0.1");
            Assert.DoesNotContain(services.Store.SnapshotBlacklist(), r => r.Ip == "127.0.0.1");
            Assert.DoesNotContain(services.Logs.SnapshotOperations(), o => o.Action == "自动拉黑" && o.Target == "127.0.0.1");
        }
        finally
        {
            // List 0 is the blacklist the event filled.
            services.Store.RemoveIps(0, new[] { ip });
            await RemoveDriverAsync(services);
        }
    }

    [Fact]
    public async Task StartingAServiceWhoseDriverFileIsMissing_FailsWithTheReason()
    {
        // StartDriverAsync is not used because the installed image has to be deleted between
        // install and start.
        var services = AppServices.Create();
        await services.InitializeAsync();
        try
        {
            Assert.True((await services.InstallDriverAsync(SysFile(), false)).Success);
            // Without its image the service cannot start, and the Win32 message for error 2 (file
            // not found) must appear in start.Message.
            File.Delete(AppPaths.InstalledDriverPath);

            var start = await services.StartDriverAsync();

            Assert.False(start.Success);
            Assert.Contains(new Win32Exception(2).Message, start.Message);
            Assert.False(services.DriverReady);
        }
        finally
        {
            await RemoveDriverAsync(services);
        }
    }

    [Fact]
    public async Task FullSync_SendsEveryBatch_ReplacesOldLists_AndHandsOverEventsReadBetweenBatches()
    {
        // DriverService is used directly, without a store, so the sync sends exactly the arrays
        // built here.
        var driver = new DriverService();
        Assert.True(driver.Install(SysFile(), false).Success);
        try
        {
            Assert.True(driver.Start().Success);
            // This event is queued before the sync. The sync reads events between batches and must
            // hand them to the residual callback rather than drop them.
            BastionDeviceStandIn.QueueEvent(Event("198.51.100.9", 1, 1));
            // MaxIpsPerCall * 2 + 3 addresses force two full batches and a partial third; i / 256
            // and i % 256 keep each distinct, e.g. i = 300 gives 10.1.1.44.
            var white = Enumerable.Range(0, BastionIoctl.MaxIpsPerCall * 2 + 3).Select(i => Ip($"10.1.{i / 256}.{i % 256}")).ToArray();
            var black = new[] { Ip("198.51.100.7", 2), Ip("2001:db8::7") };
            var residual = new List<BastionEvent>();
            // The odd rate limit of 77 proves the given config, not the defaults, reaches the
            // device.
            var config = SecurityPolicy.CreateDefault().ToBastionConfig(true);
            config.RateLimitPer10s = 77;

            // residual.AddRange is the handover callback, so every event the sync reads ends up in
            // residual.
            var res = await driver.SyncAllAsync(config, new List<BastionIpKey> { BastionIpKey.From(IPAddress.Parse("192.168.1.5")) },
                white, black, new[] { new PortRecord { Port = 3389 }, new PortRecord { Port = 443 } }, new[] { 2222 }, residual.AddRange);

            Assert.True(res.Success, res.Message);
            Assert.Equal("配置已同步到驱动。", res.Message);
            var counts = Device(driver, c => c.GetListCounts());
            Assert.Equal((uint)white.Length, counts.WhitelistCount);
            Assert.Equal(2u, counts.BlacklistCount);
            var ports = Device(driver, c => c.GetPorts());
            // Ports sent as 3389, 443 come back sorted as 443, 3389.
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
            // One whitelist entry, no blacklist and no ports remain, so the old lists and ports
            // were cleared before the new ones were sent.
            Assert.Equal((1u, 0u), (counts.WhitelistCount, counts.BlacklistCount));
            Assert.Empty(Device(driver, c => c.GetPorts()).AllowedPorts);
        }
        finally
        {
            // Uninstall's result is ignored here because the test's outcome is already decided.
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
        // Before install, Start fails with the Win32 message for 1060 (the service does not
        // exist), and Install refuses a missing image file.
        Assert.Contains(new Win32Exception(1060).Message, notInstalled.Message);
        Assert.False(driver.Install(Path.Combine(TestEnvironment.DataDir, "missing.sys"), false).Success);

        // The true argument makes the installed service report start type 2.
        Assert.True(driver.Install(SysFile(), true).Success);
        try
        {
            state = await driver.QueryStateAsync();
            Assert.True(state.ServiceInstalled);
            Assert.False(state.Running);
            // Installed but not started: there is no device, so the status is null, device calls
            // fail with error 2 and PushConfigAsync fails.
            Assert.False(state.DeviceAvailable);
            Assert.Equal(2u, state.StartType);
            Assert.Equal(AppPaths.InstalledDriverPath, state.ImagePath);
            Assert.True(File.Exists(AppPaths.InstalledDriverPath));
            Assert.False(string.IsNullOrEmpty(state.DisplayName));
            Assert.Null(await driver.GetStatusAsync());
            Assert.False(driver.TryExecute(c => c.GetConfig(), out _, out var error));
            Assert.Contains(new Win32Exception(2).Message, error);
            Assert.False((await driver.PushConfigAsync(default)).Success);

            var again = driver.Install(SysFile(), false);
            Assert.False(again.Success);
            // Installing over an existing service fails with the Win32 message for 1073 (the
            // service already exists).
            Assert.Contains(new Win32Exception(1073).Message, again.Message);

            Assert.True(driver.Start().Success);
            Assert.True(driver.Start().Success);   // already running counts as started
            state = await driver.QueryStateAsync();
            Assert.True(state.Running && state.DeviceAvailable);
            // The device answers the status call with the protocol version the program expects.
            Assert.Equal(BastionIoctl.ProtocolVersion, (await driver.GetStatusAsync())?.ProtocolVersion);
        }
        finally
        {
            // Uninstall is asserted in finally; afterwards the service is gone and a second
            // Uninstall fails.
            Assert.True(driver.Uninstall().Success);
        }
        Assert.False((await driver.QueryStateAsync()).ServiceInstalled);
        Assert.False(driver.Uninstall().Success);
    }

    [Fact]
    public async Task EventPump_StopsAndReportsWhenReadsKeepFailing()
    {
        using var logs = new LogStore();
        // The pump is built on a DriverService that was never installed, so it has no device to
        // read from.
        using var pump = new EventPump(new DriverService(), logs);
        string? reason = null;
        pump.PollFailed += r => reason = r;

        pump.Start();   // no driver: every READ_EVENTS fails
        // IsRunning is true right after Start, before the first failed read is reported.
        Assert.True(pump.IsRunning);
        await WaitFor(() => reason, r => r != null);

        Assert.Contains(new Win32Exception(2).Message, reason);
        // After reporting the failure reason, the pump has stopped itself.
        Assert.False(pump.IsRunning);
    }
}
