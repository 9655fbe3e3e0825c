using Bastion.Firewall;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 5.
public sealed class EventPump : IDisposable
{
    public EventPump(DriverService driver, LogStore logs) { }
    public event Action<IReadOnlyList<BastionEvent>>? EventsAvailable;
    public event Action<string>? PollFailed;
    public bool IsRunning => false;
    public void Start() { }
    public void Stop() { }
    public void Dispose() { }
}
