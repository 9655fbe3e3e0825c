using BastionFirewall.Services;

namespace BastionFirewall.Tests;

/// <summary>Packet rates sampled once a second (real 1-second ticks) from the driver's counters, or simulated.</summary>
public sealed class TrafficMonitorTests
{
    /// <summary>Starts the monitor and waits for count samples; onSample runs right after each one.</summary>
    private static async Task SampleAsync(TrafficMonitor monitor, int count, Action<int>? onSample = null)
    {
        var done = new TaskCompletionSource();
        var seen = 0;
        void Handler()
        {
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
            monitor.Stop();
            monitor.Updated -= Handler;
        }
    }

    [Fact]
    public async Task SimulatedMode_FillsHistoryWithoutDriver()
    {
        TrafficMonitor.SimulatedMode = true;
        try
        {
            using var monitor = new TrafficMonitor(AppServices.Create().Driver);
            TrafficSnapshot? last = null;
            await SampleAsync(monitor, 3, n => last = monitor.GetSnapshot());

            var history = monitor.GetHistory();
            Assert.Equal(3, history.Count);
            Assert.All(history.Skip(1), s => Assert.True(s.InboundPps > 0 && s.OutboundPps > 0));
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
