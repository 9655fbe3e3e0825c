// Test helper: the few WPF dispatcher members that ToastService, UiThread and AppServices touch.
// Application.Current is always null here, the path those classes take when no application runs.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public System.Windows.Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Background = 4, Normal = 9 }

    public sealed class Dispatcher
    {
        public bool CheckAccess() => true;
        public void BeginInvoke(DispatcherPriority priority, Delegate method) => method.DynamicInvoke();
    }

    public sealed class DispatcherTimer
    {
        public DispatcherTimer(DispatcherPriority priority) { }
        public TimeSpan Interval { get; set; }
        public event EventHandler? Tick;
        public void Start() { }
        public void Stop() { }
    }
}
