using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using Xunit;

namespace Tests;

public class DiscoveryTests : TestBase
{
    /// <summary>
    /// Collects devices reported to a range search. Found is locked in both members because Has
    /// reads it while discovery adds to it.
    /// </summary>
    private class Listener : DeviceDiscoveryListener
    {
        public readonly List<DeviceModel> Found = new List<DeviceModel>();

        public void OnDeviceDiscovered(DeviceModel deviceModel)
        {
            lock (Found) Found.Add(deviceModel);
        }

        public bool Has(string sn)
        {
            lock (Found) return Found.Any(x => x.Sn == sn);
        }
    }

    [Fact]
    public async Task SearchFindsBroadcastAndDirectedDevicesAndFollowsChanges()
    {
        var broadcast = StartDevice("127.0.0.1", "DS-1");
        StartDevice("127.0.0.2", "DS-2");
        var callbacks = new List<DeviceModel>();
        Manager.AddSearchIps(["127.0.0.2"]);

        Manager.StartSearch(m => { lock (callbacks) callbacks.Add(m); });

        await Until(() => Cached("DS-1") != null && Cached("DS-2") != null);
        Assert.Equal(("127.0.0.1", DeviceStatus.OnlineNotLogged), (Cached("DS-1").IpAddress, Cached("DS-1").Status));
        Assert.Equal(("127.0.0.2", true, DeviceStatus.OnlineNotLogged), (Cached("DS-2").IpAddress, Cached("DS-2").IsAppointIp, Cached("DS-2").Status));
        // The simulated device builds each answer from its current properties, so repeated
        // searches are expected to carry the new alias and FTP port into the cache and to the
        // search callback.
        broadcast.AliasName = "renamed";
        broadcast.FtpPort = 2100;
        await Until(() => Cached("DS-1").AliasName == "renamed" && Cached("DS-1").FtpPort == 2100);
        await Until(() => { lock (callbacks) return callbacks.Any(x => x.AliasName == "renamed"); });

        // After StopSearch the rename must not reach the cache. Once 3.5 seconds pass, the cached
        // alias is expected to still be the one from before the stop.
        Manager.StopSearch();
        broadcast.AliasName = "after stop";
        await Task.Delay(3500);
        Assert.Equal("renamed", Cached("DS-1").AliasName);
        Manager.RemoveSearchIps(["127.0.0.2"]);
    }

    [Fact]
    public async Task SilentDeviceGoesOfflineAndComesBackAtItsNewAddress()
    {
        var device = StartDevice("127.0.0.1", "DS-3");
        Manager.StartSearch(_ => { });
        await Until(() => Cached("DS-3") != null);

        // The device stops answering. The test expects Offline after 15 to 21 seconds of silence,
        // counted from the last discovery time, and waits up to 25 seconds for it.
        device.Stop();
        var lastSeen = Cached("DS-3").TimeOfDiscovery;
        await Until(() => Cached("DS-3").Status == DeviceStatus.Offline, 25);

        var silent = (DateTime.UtcNow - lastSeen).TotalSeconds;
        Assert.InRange(silent, 15, 21);
        // The same serial reappears at a new directed address, and its cached record is expected
        // to take that address and come back online.
        Manager.AddSearchIps(["127.0.0.8"]);
        StartDevice("127.0.0.8", "DS-3");
        await Until(() => Cached("DS-3").Status == DeviceStatus.OnlineNotLogged);
        Assert.Equal("127.0.0.8", Cached("DS-3").IpAddress);
        Manager.RemoveSearchIps(["127.0.0.8"]);
    }

    [Fact]
    public async Task DeviceWithKeptTokenIsLoggedInUntilItIsUnseenFor45Seconds()
    {
        var device = StartDevice("127.0.0.1", "DS-4");
        device.TerminalEntrancePortHttps = 16674;
        Manager.StartSearch(_ => { });
        // This waits until an answer carrying the HTTPS entrance port has been cached before login
        // data is applied.
        await Until(() => Cached("DS-4")?.TerminalEntrancePortHttps == 16674);

        Manager.UpdateDeviceStatusInfo("DS-4", new DeviceUpdateModel
        {
            Token = "token", Password = "secret", FirmwareVersionInfo = new FirmwareVersionInfo(), SfConfigInfo = new SupportedFunctionConfig()
        });
        await Until(() => Cached("DS-4").Status == DeviceStatus.OnlineLogged);

        // Backdating the last discovery by 50 seconds puts it past the 45-second limit. The token
        // is then expected to be dropped and the status to fall back to OnlineNotLogged.
        Cached("DS-4").TimeOfDiscovery = DateTime.UtcNow.AddSeconds(-50);
        await Until(() => Cached("DS-4").Token == null);
        Assert.Equal(DeviceStatus.OnlineNotLogged, Cached("DS-4").Status);
    }

    [Fact]
    public async Task RangeSearchReportsOnlyDevicesInsideTheRange()
    {
        StartDevice("127.0.0.1", "DS-5");
        StartDevice("127.0.0.21", "DS-6");
        StartDevice("127.0.0.23", "DS-7");
        StartDevice("127.0.0.24", "DS-8");
        var listener = new Listener();

        Manager.StartSearchByIps(listener, "127.0.0.20", "127.0.0.23");
        Manager.StartSearch(_ => { });

        await Until(() => listener.Has("DS-6") && listener.Has("DS-7") && Cached("DS-5") != null);
        Assert.False(listener.Has("DS-5"));
        Assert.False(listener.Has("DS-8"));
    }

    [Fact]
    public async Task SearchWorksOnAnotherListenerPort()
    {
        StartDevice("127.0.0.1", "DS-9");
        Assert.True(Manager.GetUseDefaultUdpSearchListenerPort());
        try
        {
            // After moving to the default port plus 10, the flag reads false and search must still
            // find DS-9. The finally block restores the default port even if an assertion fails,
            // so later tests keep searching on it.
            Manager.RestartUdpListener(DeviceDiscovery.DefaultUdpSearchListenerPort + 10);

            Assert.False(Manager.GetUseDefaultUdpSearchListenerPort());
            Manager.StartSearch(_ => { });
            await Until(() => Cached("DS-9") != null);
        }
        finally
        {
            Manager.RestartUdpListener(DeviceDiscovery.DefaultUdpSearchListenerPort);
        }
    }

    [Fact]
    public void DirectedListTakesRangesAndRemovals()
    {
        Manager.AddSearchIpRange("127.0.1.254", "127.0.2.1");
        Manager.RemoveSearchIps(["127.0.1.255"]);

        Assert.True(DeviceDiscovery.Instance.ContainsIp("127.0.1.254"));
        Assert.False(DeviceDiscovery.Instance.ContainsIp("127.0.1.255"));
        Assert.True(DeviceDiscovery.Instance.ContainsIp("127.0.2.0"));
        Assert.True(DeviceDiscovery.Instance.ContainsIp("127.0.2.1"));
        Assert.False(DeviceDiscovery.Instance.ContainsIp("127.0.2.2"));
        Manager.RemoveSearchIps(["127.0.1.254", "127.0.2.0", "127.0.2.1"]);
    }
}
