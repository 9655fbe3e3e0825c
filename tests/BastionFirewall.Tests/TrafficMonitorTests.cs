/*
 * Checks that TrafficMonitor turns counter changes into per-second rates, totals and history, and
 * that it reports the driver as unavailable once the driver stops. It also checks that simulated
 * mode fills the history with no driver at all. Each test uses SampleAsync to drive the monitor:
 * it subscribes to Updated, starts the monitor, waits for a fixed number of ticks and then stops
 * it. It reads snapshots from inside the per-tick callback, so the test knows which tick produced
 * each value.
 */
using System.Net;
using Bastion.Firewall;
using BastionFirewall.Services;

namespace BastionFirewall.Tests;

/// <summary>Packet rates sampled once a second (real 1-second ticks) from the driver's counters, or simulated.</summary>
public sealed class TrafficMonitorTests
{
    /// <summary>Starts the monitor and waits for count samples; onSample runs right after each one.</summary>
    private static async Task SampleAsync(TrafficMonitor monitor, int count, Action<int>? onSample = null)
    {
        // Completes on the count-th Updated event. The wait below times out after count + 5
        // seconds, so a monitor that never ticks fails the test instead of hanging it.
        var done = new TaskCompletionSource();
        var seen = 0;
        void Handler()
        {
            // Interlocked keeps the count exact if handlers run on different threads. Events after
            // the count-th, which can still arrive before Stop takes effect, are ignored, so
            // onSample runs at most count times.
            var n = Interlocked.Increment(ref seen);
            if (n > count) return;
            onSample?.Invoke(n);
            if (n == count) done.TrySetResult();
        }
        monitor.Updated += Handler;
        monitor.Start();
        try { await done.Task.WaitAsync(TimeSpan.FromSeconds(count + 5)); }
        finally
        {
            // Runs even after a timeout, so no running or subscribed monitor is left behind for
            // the next SampleAsync call.
            monitor.Stop();
            monitor.Updated -= Handler;
        }
    }

    /// <summary>Moves the stand-in device's counters as traffic would: each queued event is one packet.</summary>
    private static void Traffic(uint type, uint direction, int packets)
    {
        for (var i = 0; i < packets; i++)
            BastionDeviceStandIn.QueueEvent(new BastionEvent { Type = type, Direction = direction, Key = BastionIpKey.From(IPAddress.Parse("198.51.100.20")) });
    }

    [Fact]
    public async Task DriverCounters_BecomeRatesAndTotals_UnavailableOnceStopped()
    {
        var driver = AppServices.Create().Driver;
        Assert.True(driver.Install(TestEnvironment.SysFile(), false).Success);
        try
        {
            Assert.True(driver.Start().Success);
            using var monitor = new TrafficMonitor(driver);
            TrafficSnapshot? first = null, moved = null;
            await SampleAsync(monitor, 2, n =>
            {
                if (n == 2) { moved = monitor.GetSnapshot(); return; }
                first = monitor.GetSnapshot();
                // The traffic is queued right after the first snapshot, so all 800 events fall
                // into the tick before the second sample, and the first sample reads a zero rate.
                Traffic(6, 0, 480);   // 480 packets in, 20 of them blocked below, 300 out
                Traffic(1, 0, 20);
                Traffic(6, 1, 300);
            });

            Assert.True(first!.DriverAvailable);
            Assert.Equal(0, first.InboundPps);
            Assert.True(moved!.DriverAvailable);
            // 480 + 20 = 500 packets in and 300 out, and the 20 blocked packets count both overall
            // and in the hour figure.
            Assert.Equal((500ul, 300ul, 20ul, 20ul), (moved.TotalPacketsIn, moved.TotalPacketsOut, moved.TotalBlockedPackets, moved.HourBlockedPackets));
            // One tick of about a second lies between the two samples.
            Assert.InRange(moved.InboundPps, 250, 550);
            // Ratios are checked because the tick length varies, while the proportions do not:
            // 300/500 = 0.6 out and 20/500 = 0.04 blocked.
            Assert.InRange(moved.OutboundPps / moved.InboundPps, 0.599, 0.601);
            Assert.InRange(moved.BlockedPps / moved.InboundPps, 0.0399, 0.0401);
            Assert.Equal(moved.InboundPps, monitor.GetHistory()[^1].InboundPps);

            // After the driver stops, the next sample must report zero rates and totals instead of
            // keeping the old counters.
            Assert.True(driver.Stop().Success);
            TrafficSnapshot? down = null;
            await SampleAsync(monitor, 1, _ => down = monitor.GetSnapshot());
            Assert.False(down!.DriverAvailable);
            Assert.Equal((0d, 0ul), (down.InboundPps, down.TotalPacketsIn));
        }
        finally
        {
            // Stop is repeated here so the driver is uninstalled even when an assertion failed
            // before the Stop above.
            driver.Stop();
            driver.Uninstall();
        }
    }

    [Fact]
    public async Task SimulatedMode_FillsHistoryWithoutDriver()
    {
        // SimulatedMode is static, so the finally block resets it to keep other tests on real
        // counters.
        TrafficMonitor.SimulatedMode = true;
        try
        {
            using var monitor = new TrafficMonitor(AppServices.Create().Driver);
            TrafficSnapshot? last = null;
            await SampleAsync(monitor, 3, n => last = monitor.GetSnapshot());

            var history = monitor.GetHistory();
            Assert.Equal(3, history.Count);
            // The first sample is skipped because, as in the driver test, it may show zero rates.
            Assert.All(history.Skip(1), s => Assert.True(s.InboundPps > 0 && s.OutboundPps > 0));
            // Consecutive simulated rates must differ, so a constant value fails.
            Assert.NotEqual(history[1].InboundPps, history[2].InboundPps);
            Assert.True(last!.TotalPacketsIn > 0);
            Assert.False(last.DriverAvailable);
        }
        finally
        {
            TrafficMonitor.SimulatedMode = false;
        }
    }
}
