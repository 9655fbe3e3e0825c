/*
 * Polls the driver's event read on a timer every 500 ms, appends each non-empty batch to the block
 * log and passes the same array to EventsAvailable subscribers. Start and Stop swap a per-run
 * token under _gate. Each timer callback carries the token it was created with, so a callback
 * queued before Stop does nothing. After five reads fail in a row, the pump stops itself, logs the
 * error and raises PollFailed.
 */
using System.Threading;
using Bastion.Firewall;
using BastionFirewall.Helpers;

namespace BastionFirewall.Services;

/// <summary>
/// 驱动事件泵：运行时约每 500 毫秒读一次 READ_EVENTS，把读到的事件写入拦截日志并发出 EventsAvailable。
/// 连续多次读取失败后发出 PollFailed 并停止。事件在线程池线程上发出。
/// </summary>
public sealed class EventPump : IDisposable
{
    private const int IntervalMs = 500;
    private const int MaxConsecutiveFailures = 5;

    private readonly DriverService _driver;
    private readonly LogStore _logs;
    private readonly object _gate = new();
    private Timer? _timer;
    private object? _run;   // 每次 Start 一个新标记，停止后旧定时器残留的回调据此作废
    private int _failures;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange while a Poll is running and cleared in finally.
    /// </summary>
    private int _polling;

    public EventPump(DriverService driver, LogStore logs)
    {
        _driver = driver;
        _logs = logs;
    }

    public event Action<IReadOnlyList<BastionEvent>>? EventsAvailable;
    public event Action<string>? PollFailed;

    public bool IsRunning
    {
        get { lock (_gate) return _timer != null; }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_timer != null) return;
            _failures = 0;
            _run = new object();
            // Due time 0 runs the first poll at once. The run token is the timer state, which ties
            // every callback to this Start.
            _timer = new Timer(Poll, _run, 0, IntervalMs);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _run = null;
        }
    }

    public void Dispose() => Stop();

    private bool IsCurrent(object? run)
    {
        lock (_gate) return run != null && run == _run;
    }

    private void Poll(object? state)
    {
        // 上一次读取未结束时跳过这一拍，读取不会重叠。
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            if (!IsCurrent(state)) return;
            if (_driver.TryExecute(c => c.ReadEvents(), out var events, out var error))
            {
                // Any success resets the count, so only consecutive failures lead to a stop.
                _failures = 0;
                if (events.Length == 0) return;
                _logs.AppendBlocks(events);
                EventsAvailable?.Invoke(events);
                return;
            }

            // The second IsCurrent check keeps a callback from an old run from stopping a newer
            // run started meanwhile. Failures 1 to 4 return here, and the 5th stops the pump.
            if (++_failures < MaxConsecutiveFailures || !IsCurrent(state)) return;
            Stop();
            LogFile.Write("驱动事件读取连续失败，事件泵已停止: " + error);
            PollFailed?.Invoke(error ?? string.Empty);
        }
        catch (Exception ex)
        {
            LogFile.Write("驱动事件处理异常: " + ex);
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }
}
