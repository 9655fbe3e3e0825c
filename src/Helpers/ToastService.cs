/*
 * Keeps an observable list of at most five toast messages for binding. Show runs on the UI thread
 * and re-posts itself from other threads. A single DispatcherTimer, started by the first toast,
 * removes entries once they reach 3.6 seconds of age. ToastItem maps its Kind string to an icon
 * glyph.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace BastionFirewall.Helpers;

public sealed class ToastItem
{
    public string Message { get; set; }
    public string Kind { get; set; }
    /// <summary>
    /// Kind holds a ToastKind name, so Info and any unknown string use the default glyph.
    /// </summary>
    public string Icon => Kind switch
    {
        nameof(ToastKind.Success) => "\uEBA4",
        nameof(ToastKind.Warning) => "\uEA6C",
        nameof(ToastKind.Error) => "\uEA87",
        _ => "\uEA74"
    };
    public DateTime CreatedAt { get; set; }
}

public static class ToastService
{
    private static DispatcherTimer? _timer;
    private static readonly object Gate = new();

    public static ObservableCollection<ToastItem> Toasts { get; } = new();

    public static void Info(string message) => Show(message, ToastKind.Info);
    public static void Success(string message) => Show(message, ToastKind.Success);
    public static void Warning(string message) => Show(message, ToastKind.Warning);
    public static void Error(string message) => Show(message, ToastKind.Error);

    /// <summary>
    /// Blank messages are ignored. When there is no Application the message is also dropped,
    /// because there is no dispatcher to post to.
    /// </summary>
    public static void Show(string message, ToastKind kind)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() => Show(message, kind)));
            return;
        }

        lock (Gate)
        {
            // Adding a sixth toast first removes index 0, the oldest.
            if (Toasts.Count >= 5)
            {
                Toasts.RemoveAt(0);
            }

            Toasts.Add(new ToastItem
            {
                Message = message,
                Kind = kind.ToString(),
                CreatedAt = DateTime.UtcNow,
            });
        }

        EnsureTimer();
    }

    private static void EnsureTimer()
    {
        if (_timer != null)
        {
            return;
        }

        // The timer is created here, on the UI thread, so its Tick runs on the same dispatcher
        // that owns Toasts.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        _timer.Tick += (_, _) =>
        {
            var threshold = DateTime.UtcNow;
            // The loop runs backwards so RemoveAt does not shift indices it has yet to visit. With
            // 400 ms ticks, a toast disappears about 3.6–4.0 s after creation.
            for (var i = Toasts.Count - 1; i >= 0; i--)
            {
                if ((threshold - Toasts[i].CreatedAt).TotalSeconds >= 3.6)
                {
                    Toasts.RemoveAt(i);
                }
            }
        };
        _timer.Start();
    }
}
