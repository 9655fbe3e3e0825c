/*
 * Samples the driver's status once a second on a timer and turns the change in the packet counters
 * since the previous sample into packets per second. It publishes an immutable TrafficSnapshot and
 * keeps a queue of the last 180 rate samples. All state is replaced under _gate, so readers always
 * see a whole sample, while the driver read runs outside the lock. Stop clears the previous
 * counters, so the first sample after a restart only sets a baseline and reports zero rates.
 */
using System.Diagnostics;
using Bastion.Firewall;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>一次采样后的包速与累计值（GetSnapshot）。</summary>
public sealed class TrafficSnapshot
{
    public double InboundPps { get; init; }
    public double OutboundPps { get; init; }
    public double BlockedPps { get; init; }
    public ulong TotalPacketsIn { get; init; }
    public ulong TotalPacketsOut { get; init; }
    public ulong TotalBlockedPackets { get; init; }
    /// <summary>本小时拦截包数，整点归零。</summary>
    public ulong HourBlockedPackets { get; init; }
    /// <summary>本次采样驱动设备是否应答。</summary>
    public bool DriverAvailable { get; init; }
}

/// <summary>
/// 实时流量监测：启动后每秒经 GET_STATUS 读一次驱动的包计数，把与上次采样的差值换算成包/秒，
/// 保留最近 180 个采样（3 分钟），并统计本小时拦截包数。Updated 在计时器线程上触发。
/// </summary>
public sealed class TrafficMonitor : IDisposable
{
    private const int HistoryCapacity = 180;

    private readonly DriverService _driver;
    private readonly object _gate = new();
    private readonly Queue<TrafficSample> _history = new();
    /// <summary>
    /// Rates use the measured time between samples rather than assuming one second, so a delayed
    /// tick does not inflate the values.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private Timer? _timer;
    private TrafficSnapshot _snapshot = new();
    private BastionStatus? _last;
    private TimeSpan _lastAt;
    /// <summary>
    /// Holds the start of the current hour. The default value never equals a real hour, so the
    /// first sample always resets _hourBlocked.
    /// </summary>
    private DateTime _hour;
    private ulong _hourBlocked;

    public TrafficMonitor(DriverService driver)
    {
        _driver = driver;
    }

    /// <summary>模拟模式（--simtraffic）：自行生成采样值，不访问驱动。</summary>
    public static bool SimulatedMode { get; set; }

    public event Action? Updated;

    /// <summary>开始每秒采样；已在采样时不做任何事。</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_timer != null) return;
            // Resetting Elapsed here is harmless because _last is null at this point, so the first
            // sample computes no rate from _lastAt.
            _clock.Restart();
            _timer = new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>停止采样；快照回到“驱动不可用、包速为 0”，保留历史曲线。</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
            _last = null;
            _snapshot = new TrafficSnapshot { HourBlockedPackets = _hourBlocked };
        }
        Updated?.Invoke();
    }

    public TrafficSnapshot GetSnapshot()
    {
        lock (_gate) return _snapshot;
    }

    /// <summary>最近 3 分钟的采样（副本，旧的在前）。</summary>
    public IReadOnlyList<TrafficSample> GetHistory()
    {
        lock (_gate) return _history.ToArray();
    }

    public void Dispose() => Stop();

    private void Sample()
    {
        // 设备不应答（服务未运行、设备打不开）时本次采样按不可用处理。
        BastionStatus? status = null;
        // The read runs outside the lock, so a slow driver call does not block GetSnapshot or
        // GetHistory.
        if (!SimulatedMode && _driver.TryExecute(c => c.GetStatus(), out var read, out _))
            status = read;

        lock (_gate)
        {
            // Stop 之后仍可能有一次已排队的回调，直接丢弃。
            if (_timer == null) return;

            var now = DateTime.Now;
            if (SimulatedMode) status = Simulate();
            // Example: PacketsIn rising from 1000 to 1600 over 1.2 s gives 500 pps. With no
            // current or previous status, all rates stay 0.
            var elapsed = (_clock.Elapsed - _lastAt).TotalSeconds;
            double inPps = 0, outPps = 0, blockedPps = 0;
            ulong blocked = 0;
            if (status is { } cur && _last is { } prev && elapsed > 0)
            {
                inPps = Delta(cur.PacketsIn, prev.PacketsIn) / elapsed;
                outPps = Delta(cur.PacketsOut, prev.PacketsOut) / elapsed;
                // Kept as a raw count, not a rate, because it is added to the hourly total below.
                blocked = Delta(cur.TotalBlocked, prev.TotalBlocked);
                blockedPps = blocked / elapsed;
            }
            // A failed read stores null, so the sample after an outage reports zero instead of a
            // burst covering the whole gap.
            _last = status;
            _lastAt = _clock.Elapsed;

            // Truncates to the top of the hour, so 14:37:05 becomes 14:00:00. The first sample of
            // a new hour counts toward the new hour.
            var hour = now.Date.AddHours(now.Hour);
            if (hour != _hour)
            {
                _hour = hour;
                _hourBlocked = 0;
            }
            _hourBlocked += blocked;

            _history.Enqueue(new TrafficSample { Time = now, InboundPps = inPps, OutboundPps = outPps, BlockedPps = blockedPps });
            while (_history.Count > HistoryCapacity) _history.Dequeue();

            _snapshot = new TrafficSnapshot
            {
                InboundPps = inPps,
                OutboundPps = outPps,
                BlockedPps = blockedPps,
                TotalPacketsIn = status?.PacketsIn ?? 0,
                TotalPacketsOut = status?.PacketsOut ?? 0,
                TotalBlockedPackets = status?.TotalBlocked ?? 0,
                HourBlockedPackets = _hourBlocked,
                DriverAvailable = status.HasValue && !SimulatedMode
            };
        }
        // Raised outside the lock, so handlers can call GetSnapshot without deadlocking.
        Updated?.Invoke();
    }

    /// <summary>驱动重启后计数从 0 重新开始，此时不计负增量。</summary>
    private static ulong Delta(ulong current, ulong previous) => current >= previous ? current - previous : 0;

    /// <summary>模拟模式：在上次计数上累加起伏的随机增量。</summary>
    private BastionStatus Simulate()
    {
        // With no previous status the counts start at zero. The wave value ranges from 0 to 2 with
        // a period of about 126 seconds (2π·20).
        var prev = _last ?? default;
        var wave = 1 + Math.Sin(_clock.Elapsed.TotalSeconds / 20);
        return new BastionStatus
        {
            PacketsIn = prev.PacketsIn + (ulong)(400 * wave + Random.Shared.Next(0, 200)),
            PacketsOut = prev.PacketsOut + (ulong)(250 * wave + Random.Shared.Next(0, 120)),
            TotalBlocked = prev.TotalBlocked + (ulong)Random.Shared.Next(0, 30)
        };
    }
}
