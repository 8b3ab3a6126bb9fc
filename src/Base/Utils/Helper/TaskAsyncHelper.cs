/*
 * Runs actions on the thread pool, logging any exception so the returned Task does not fault. It
 * can also queue actions on the WPF application dispatcher at a chosen priority, which needs an
 * Application to exist.
 */
using Brireria.Base.Log;
using System.Windows;
using System.Windows.Threading;

namespace Brireria.Base.Utils.Helper;

public static class TaskAsyncHelper
{
    public static Task RunAsync(Action action)
    {
        return Task.Run(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("后台任务失败", ex);
            }
        });
    }

    public static Task ToUiDispatcher(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        return Application.Current.Dispatcher.InvokeAsync(action, priority);
    }
}
