// Stand-in for WPF's System.Windows.Threading.Dispatcher: WPF does not run on these machines.
// Callbacks run in the order they were queued, on one thread of its own, as on a UI thread.
using System.Collections.Concurrent;

namespace System.Windows.Threading;

public class Dispatcher
{
    private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

    public Dispatcher()
    {
        new Thread(() =>
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true, Name = "Dispatcher" }.Start();
    }

    public Task InvokeAsync(Action callback, DispatcherPriority priority)
    {
        var done = new TaskCompletionSource();
        _queue.Add(() =>
        {
            try
            {
                callback();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }
}
