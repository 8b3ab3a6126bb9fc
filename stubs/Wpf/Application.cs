// Stand-in for WPF's System.Windows.Application: WPF does not run on these machines. It holds only
// what the device core calls: the static Current, set by the constructor as WPF does, and the
// Dispatcher of the UI thread.
using System.Windows.Threading;

namespace System.Windows;

public class Application
{
    public Application()
    {
        Current = this;
    }

    public static Application Current { get; private set; }

    public Dispatcher Dispatcher { get; } = new Dispatcher();
}
