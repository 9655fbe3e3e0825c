/*
 * Runs a callback on the WPF UI thread. When there is no application or dispatcher, or the caller
 * is already on the UI thread, it runs inline at once. Otherwise it is queued asynchronously, at
 * Background priority or at the priority passed in, and Post returns without waiting. Exceptions
 * from the callback are written to LogFile and never reach the caller.
 */
using System;
using Application = System.Windows.Application;

namespace BastionFirewall.Helpers;

public static class UiThread
{
    public static void Post(Action action)
    {
        if (action == null)
        {
            return;
        }

        var app = Application.Current;
        // The inline path preserves ordering for UI-thread callers, because the action completes
        // before Post returns.
        if (app == null || app.Dispatcher == null || app.Dispatcher.CheckAccess())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogFile.Write("UI 回调异常: " + ex);
            }

            return;
        }

        app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogFile.Write("UI 回调异常: " + ex);
            }
        }));
    }

    /// <summary>
    /// Marshals an action to the WPF UI thread with an explicit dispatcher priority.
    /// </summary>
    public static void Post(Action action, System.Windows.Threading.DispatcherPriority priority)
    {
        // A null action is ignored, as in the other overload.
        if (action == null)
        {
            return;
        }

        var app = Application.Current;
        if (app == null || app.Dispatcher == null || app.Dispatcher.CheckAccess())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogFile.Write("UI 回调异常: " + ex);
            }

            return;
        }

        app.Dispatcher.BeginInvoke(priority, new System.Action(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogFile.Write("UI 回调异常: " + ex);
            }
        }));
    }
}
