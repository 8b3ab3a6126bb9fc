// Stand-in for WPF's System.Windows.Threading.DispatcherPriority: WPF does not run on these machines.
namespace System.Windows.Threading;

public enum DispatcherPriority
{
    Background,
    Normal
}
