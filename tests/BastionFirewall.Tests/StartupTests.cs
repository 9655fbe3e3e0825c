using System.Reflection;
using Bastion.Firewall;
using BastionFirewall.Models;
using BastionFirewall.Services;
using static BastionFirewall.Tests.TestEnvironment;

namespace BastionFirewall.Tests;

/// <summary>
/// What App start-up joins, below the windows: AppServices.InitializeAsync with a saved protection
/// state, the --readonly switch (AppServices.ReadOnlyMode) and the licence import behind the prompt.
/// </summary>
public class StartupTests
{

    /// <summary>
    /// The App runs InitializeAsync once at start-up; AppServices is shared by the whole test run
    /// and skips a second run, so each test here clears its "initialised" flag to start up again.
    /// </summary>
    private static Task<OperationResult> StartUpAsync(AppServices services)
    {
        typeof(AppServices).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(services, false);
        return services.InitializeAsync();
    }

    /// <summary>Saves the start-up settings the way the Settings page does (persisted, so Load reads them back).</summary>
    private static void SaveStartSettings(AppServices services, bool policyEnabled, bool autoRestore) =>
        services.Store.UpdateSettings(c => { c.PolicyEnabled = policyEnabled; c.AutoRestorePolicy = autoRestore; }, true);

    private static async Task RemoveDriverAsync(AppServices services, bool autoRestore)
    {
        await TestEnvironment.RemoveDriverAsync(services);
        SaveStartSettings(services, false, autoRestore);
    }

    [Fact]
    public async Task StartUp_WithAutoRestoreAndSavedProtection_RestoresProtectionOnTheDriver()
    {
        var services = await StartDriverAsync();
        var autoRestore = services.Store.Settings.AutoRestorePolicy;
        try
        {
            Assert.Equal(0u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
            SaveStartSettings(services, policyEnabled: true, autoRestore: true);

            var result = await StartUpAsync(services);

            Assert.True(result.Success, result.Message);
            Assert.Contains("已恢复上次防护状态", result.Message);
            Assert.True(services.PolicyEnabled);
            Assert.Equal(1u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
            Assert.True(services.Events.IsRunning);

            // Without AutoRestorePolicy the saved state is not restored, and the settings follow the driver.
            SaveStartSettings(services, policyEnabled: true, autoRestore: false);
            Assert.True((await StartUpAsync(services)).Success);
            Assert.False(services.PolicyEnabled);
            Assert.Equal(0u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
            Assert.False(services.Store.Settings.PolicyEnabled);

            // A full sync the driver refuses (more allowed ports than it holds) restores nothing,
            // in the app, on the driver or in the saved settings.
            var ports = Enumerable.Range(20000, BastionIoctl.MaxPortsPerKind + 1).ToList();
            services.Store.AddPorts(ports.Select(p => p.ToString()), "manual");
            SaveStartSettings(services, policyEnabled: true, autoRestore: true);
            await StartUpAsync(services);
            services.Store.RemovePorts(ports);
            Assert.False(services.PolicyEnabled);
            Assert.Equal(0u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
            Assert.False(services.Store.Settings.PolicyEnabled);
        }
        finally
        {
            await RemoveDriverAsync(services, autoRestore);
        }
    }

    [Fact]
    public async Task ReadOnlyMode_StartUpAndSyncPushNothing_AndProtectionIsRefused()
    {
        var services = AppServices.Create();
        await services.InitializeAsync();
        var autoRestore = services.Store.Settings.AutoRestorePolicy;
        SaveStartSettings(services, policyEnabled: true, autoRestore: true);
        // Loaded outside the app, so the device starts empty and nothing has been pushed to it yet.
        Assert.True(services.Driver.Install(SysFile(), false).Success);
        const string ip = "203.0.113.61";
        const int port = 18443;
        try
        {
            Assert.True(services.Driver.Start().Success);
            AppServices.ReadOnlyMode = true;
            var configBefore = File.ReadAllText(AppPaths.ConfigFile);

            var init = await StartUpAsync(services);

            Assert.True(init.Success, init.Message);
            Assert.Contains("只读浏览模式", init.Message);
            Assert.True(services.DriverReady);
            Assert.False(services.PolicyEnabled);
            Assert.Equal(configBefore, File.ReadAllText(AppPaths.ConfigFile));

            services.Store.AddIps(1u, new[] { ip });
            services.Store.AddPorts(new[] { port.ToString() }, "manual");
            var sync = await services.SyncAllAsync();
            var start = await services.StartPolicyAsync();
            await Task.Delay(300);   // list and port changes are pushed fire-and-forget when they are pushed

            Assert.False(sync.Success);
            Assert.Contains("只读浏览模式", sync.Message);
            Assert.False(start.Success);
            Assert.Contains("只读浏览模式", start.Message);
            Assert.False(services.PolicyEnabled);
            var counts = Device(services.Driver, c => c.GetListCounts());
            Assert.Equal((0u, 0u), (counts.WhitelistCount, counts.BlacklistCount));
            Assert.Empty(Device(services.Driver, c => c.GetPorts()).AllowedPorts);
            Assert.Equal(0u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
        }
        finally
        {
            AppServices.ReadOnlyMode = false;
            services.Store.RemoveIps(1u, new[] { ip });
            services.Store.RemovePorts(new[] { port });
            await RemoveDriverAsync(services, autoRestore);
        }
    }

    /// <summary>A licence file with the fields LicenseService reads; never a valid one (no key is made).</summary>
    private static string LicenseFile(string machine, string sig)
    {
        var path = Path.Combine(Path.GetTempPath(), "bastion-licence-" + Guid.NewGuid().ToString("N") + ".keys");
        File.WriteAllText(path, $$"""
            { "product": "{{LicenseService.ProductId}}", "machine": "{{machine}}", "type": "permanent",
              "issued": "2024-01-01", "sig": "{{sig}}" }
            """);
        return path;
    }

    [Theory]
    [InlineData(false, "机器码不匹配")]
    [InlineData(true, "签名校验失败")]
    public void ImportLicense_RefusesOtherMachineAndForgedSignature(bool thisMachine, string reason)
    {
        var license = AppServices.Create().License;
        var machine = thisMachine ? license.MachineCode : "0000-1111-2222-3333";
        var path = LicenseFile(machine, new string('a', 64));
        try
        {
            var result = license.ImportLicense(path);

            Assert.False(result.Success);
            Assert.Contains(reason, result.Message);
            Assert.False(license.Authorized);
            Assert.False(license.State.Authorized);
            Assert.False(File.Exists(Path.Combine(AppPaths.Root, LicenseService.LicenseFileName)));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
