/*
 * Checks two network paths. TCP connections to a simulated device's two ports set and clear the
 * connection flags on the cached model. A saved device whose address is not yet in the directed
 * list is searched at that address once search starts.
 */
using Brireria.Base.Network;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Xunit;

namespace Tests;

public class NetworkTests : TestBase
{
    [Fact]
    public async Task TcpConnectionsSetAndClearTheConnectionFlags()
    {
        var device = StartDevice("127.0.0.1", "NT-1");
        Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = "NT-1", IpAddress = "127.0.0.1" });
        var tcp = TcpConnectManager.Instance;

        // Each Connect is awaited, so the flags are expected to be set by the time it returns.
        // Sysset and BizLogic use the device's two separate TCP ports.
        await tcp.Connect("NT-1", "127.0.0.1", device.SyssetTcpPort, LoginType.Sysset);
        await tcp.Connect("NT-1", "127.0.0.1", device.TcpPort, LoginType.BizLogic);
        Assert.True(Cached("NT-1").IsSyssetConnected);
        Assert.True(Cached("NT-1").IsBizLogicConnected);

        tcp.Disconnect("NT-1", LoginType.Sysset);
        // With Sysset disconnected and the device stopped, the new BizLogic attempt fails. The
        // test expects that failure to clear the BizLogic flag as well, which was true before.
        device.Stop();
        await tcp.Connect("NT-1", "127.0.0.1", device.TcpPort, LoginType.BizLogic);

        Assert.False(Cached("NT-1").IsSyssetConnected);
        Assert.False(Cached("NT-1").IsBizLogicConnected);
    }

    [Fact]
    public async Task DeviceOutsideEverySubnetIsSearchedByItsAddress()
    {
        StartDevice("127.0.0.3", "NT-2");
        Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = "NT-2", IpAddress = "127.0.0.3" });
        Assert.False(DeviceDiscovery.Instance.ContainsIp("127.0.0.3"));

        Manager.StartSearch(_ => { });

        await Until(() => Cached("NT-2").Status == DeviceStatus.OnlineNotLogged);
        Assert.True(DeviceDiscovery.Instance.ContainsIp("127.0.0.3"));
        Manager.RemoveSearchIps(["127.0.0.3"]);
    }
}
