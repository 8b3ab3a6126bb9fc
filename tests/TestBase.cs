/*
 * Base for every test class. A module initializer prepares the shared environment once, each test
 * starts its own simulated devices, and Dispose stops them after the test. Parallel runs are off
 * for the assembly, because all tests share DeviceManager.Instance, one database file and the
 * loopback search port. The helpers read the cache by serial, drain the dispatcher and poll a
 * condition against a deadline.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using Stubs.Device;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public abstract class TestBase : IDisposable
{
    private readonly List<SimulatedDevice> _devices = new List<SimulatedDevice>();

    /// <summary>
    /// Runs before any test touches DeviceManager: the host's Application, a temporary database and
    /// a loopback broadcast address.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The Application constructor sets Application.Current, which FlushDispatcher uses. The
        // database name takes a new GUID, so each run starts from an empty file.
        _ = new Application();
        DeviceDatabase.DatabasePath = Path.Combine(Path.GetTempPath(), $"devices-{Guid.NewGuid():N}.db");
        DeviceDiscovery.BroadcastAddress = "127.0.0.1";
    }

    protected static DeviceManager Manager => DeviceManager.Instance;

    protected SimulatedDevice StartDevice(string ip, string sn)
    {
        var device = new SimulatedDevice(ip, sn) { AliasName = "alias-" + sn };
        device.Start();
        _devices.Add(device);
        return device;
    }

    protected static DeviceModel Cached(string sn)
    {
        // Gives null when the serial is not cached, which is why callers use ?. before the first
        // answer arrives.
        return Manager.QueryDeviceModelsBySn(sn, out var model) ? model : null;
    }

    /// <summary>
    /// Waits until every callback queued on the dispatcher before this call has run.
    /// </summary>
    protected static Task FlushDispatcher()
    {
        return Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Polls every 100 ms until the condition holds or the deadline passes. The final assertion
    /// checks once more, so a timeout fails the test instead of returning quietly.
    /// </summary>
    protected static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    public void Dispose()
    {
        // Stopping the search and every device this test started frees their loopback ports for
        // the next test.
        Manager.StopSearch();
        _devices.ForEach(x => x.Stop());
    }
}
