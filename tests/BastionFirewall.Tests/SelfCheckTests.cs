/*
 * Runs the program's self-check end to end on a started driver and reads the JSON report it writes
 * under AppPaths.Root. It runs once with protection and collector off, and once with the user
 * having turned both on first. It asserts that every item passed, that the pass count is 21, and
 * that protection and the collector's saved settings and running state are as they were before.
 * The original collector settings are cloned up front so finally can restore them, drop the port
 * used and remove the driver.
 */
using System.Text.Json;
using BastionFirewall.Services;
using static BastionFirewall.Tests.TestEnvironment;

namespace BastionFirewall.Tests;

/// <summary>The program's own end-to-end self-check (--test=selfcheck) on the stand-ins.</summary>
public class SelfCheckTests
{
    /// <summary>The self-check passes every item and leaves the user's protection and collector as it found them.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SelfCheckPassesEveryItem(bool userProtectionAndCollectorOn)
    {
        var services = await StartDriverAsync();
        // Cloning keeps original unchanged by later settings updates, so finally can put it back.
        var original = services.Store.Settings.Collector.Clone();
        var user = original.Clone();
        try
        {
            if (userProtectionAndCollectorOn)
            {
                Assert.True((await services.StartPolicyAsync()).Success);
                (user.Port, user.PublicOnly, user.TrustXForwardedFor, user.Enabled) = (FreePort(), true, true, true);
                // The store gets its own clone, so user stays the untouched reference.
                services.Store.UpdateSettings(c => c.Collector = user.Clone(), false);
                Assert.True((await services.StartCollectorAsync(false, false)).Success);
            }

            var result = await SelfCheckRunner.RunAsync(services);

            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppPaths.Root, "selftest-report.json")));
            // Failed items are turned into "Name: Detail" strings, so the Assert.Empty failure
            // names what went wrong.
            var failed = report.RootElement.GetProperty("Items").EnumerateArray()
                .Where(i => !i.GetProperty("Pass").GetBoolean())
                .Select(i => i.GetProperty("Name").GetString() + ": " + i.GetProperty("Detail").GetString());
            Assert.Empty(failed);
            Assert.True(result.Success, result.Message);
            Assert.Equal(21, report.RootElement.GetProperty("PassCount").GetInt32());
            Assert.Equal(userProtectionAndCollectorOn, services.PolicyEnabled);
            // The device's config must agree with the flag, not just the in-memory state.
            Assert.Equal(userProtectionAndCollectorOn ? 1u : 0u, Device(services.Driver, c => c.GetConfig()).PolicyEnabled);
            var saved = services.Store.Settings.Collector;
            Assert.Equal((user.Port, user.PublicOnly, user.TrustXForwardedFor, user.Enabled), (saved.Port, saved.PublicOnly, saved.TrustXForwardedFor, saved.Enabled));
            Assert.Equal(userProtectionAndCollectorOn, services.Collector.IsRunning);
        }
        finally
        {
            await services.StopCollectorAsync(false, false);
            services.Store.UpdateSettings(c => c.Collector = original, false);
            // The port is removed even in the off case, where user.Port is only the cloned
            // original.
            services.Store.RemovePorts(new[] { user.Port });
            await RemoveDriverAsync(services);
        }
    }
}
