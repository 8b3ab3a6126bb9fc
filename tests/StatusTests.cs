using Base.MessageCenter;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Util;
using Xunit;

namespace Tests;

public class StatusTests : TestBase
{
    [Fact]
    public async Task StatusChangeIsPublishedButOnlyCredentialChangesAreSaved()
    {
        const string sn = "ST-1";
        Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = sn, IpAddress = "127.0.0.50", Status = DeviceStatus.OnlineNotLogged });
        var messages = new List<MessageEventArgs>();
        var callbacks = new List<DeviceModel>();
        // The handler filters by serial and is subscribed to both the general topic and the
        // per-serial topic. One status change is therefore expected to produce exactly two
        // messages.
        EventHandler<MessageEventArgs> handler = (_, e) => { if (((DeviceModel)e.Data).Sn == sn) messages.Add(e); };
        MessageCenter.Instance.Subscribe("DeviceStatusChanged", handler);
        MessageCenter.Instance.Subscribe("DeviceStatusChanged" + sn, handler);
        Manager.StartSearch(callbacks.Add);

        // This is a status-only change. It is published with the old and new status and reaches
        // the search callback, but the database row is expected to keep OnlineNotLogged.
        Manager.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.OnlineLogged));
        await FlushDispatcher();

        MessageCenter.Instance.Unsubscribe("DeviceStatusChanged", handler);
        MessageCenter.Instance.Unsubscribe("DeviceStatusChanged" + sn, handler);
        Assert.Equal(2, messages.Count);
        Assert.All(messages, e => Assert.Equal(DeviceStatus.OnlineLogged, ((DeviceModel)e.Data).Status));
        Assert.All(messages, e => Assert.Equal(DeviceStatus.OnlineNotLogged, ((DeviceModel)e.OldData).Status));
        Assert.Contains(callbacks, x => x.Sn == sn);
        Assert.Equal(DeviceStatus.OnlineNotLogged, DeviceModelDBAccess.Instance.Select(x => x.Sn == sn).Single().Status);

        // A change of token and user, by contrast, is expected to be written to the database. The
        // test waits up to 10 seconds for it.
        Manager.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel { Token = "token", User = "admin" });
        await Until(() => DeviceModelDBAccess.Instance.Select(x => x.Sn == sn).Single().Token == "token");
        Assert.Equal("admin", DeviceModelDBAccess.Instance.Select(x => x.Sn == sn).Single().User);
    }

    [Fact]
    public async Task DeviceActionIsStoredAndHeardThroughTheDispatcher()
    {
        const string sn = "ST-2";
        var heard = new List<(string, DeviceAction)>();
        Manager.UpdateDeviceActionChangeListener((s, a) => heard.Add((s, a)));
        Assert.Equal(DeviceAction.None, Manager.GetDeviceAction(sn));

        // GetDeviceAction reflects the new action at once, but the listener is only heard once the
        // dispatcher has drained.
        Manager.UpdateDeviceAction(sn, DeviceAction.Reset);

        Assert.Equal(DeviceAction.Reset, Manager.GetDeviceAction(sn));
        await FlushDispatcher();
        Assert.Equal([(sn, DeviceAction.Reset)], heard);
        // Resetting the action and clearing the listener keeps the shared manager from carrying
        // them into later tests.
        Manager.UpdateDeviceAction(sn, DeviceAction.None);
        Manager.UpdateDeviceActionChangeListener(null);
    }

    [Fact]
    public async Task RestartingDeviceLeavesTheListWhenOnlineAgain()
    {
        const string sn = "ST-3";
        Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = sn, Status = DeviceStatus.Offline });
        var routed = 0;
        EventHandler<MessageEventArgs> handler = (_, _) => routed++;
        MessageCenter.Instance.Subscribe("MainRouterMessage", handler);

        // Publishing a Restarting message for the serial is expected to mark the device as
        // restarting and set its action to Reboot.
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Restarting", sn, null));
        Assert.True(Manager.IsDeviceRestarting(sn));
        Assert.Equal(DeviceAction.Reboot, Manager.GetDeviceAction(sn));

        // Coming online is expected to clear both the restarting mark and the action, and to send
        // at least one MainRouterMessage through the dispatcher.
        Manager.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.OnlineNotLogged), false);

        Assert.False(Manager.IsDeviceRestarting(sn));
        Assert.Equal(DeviceAction.None, Manager.GetDeviceAction(sn));
        await FlushDispatcher();
        MessageCenter.Instance.Unsubscribe("MainRouterMessage", handler);
        Assert.True(routed > 0);
    }

    [Fact]
    public void RebootedDeviceThatGoesOfflineIsTrackedAsRestarting()
    {
        const string sn = "ST-4";
        Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = sn, Status = DeviceStatus.OnlineLogged });
        // This is the reverse path: a device with a Reboot action that goes offline is expected to
        // be tracked as restarting until it comes online again.
        Manager.UpdateDeviceAction(sn, DeviceAction.Reboot);

        Manager.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.Offline), false);

        Assert.True(Manager.IsDeviceRestarting(sn));
        Manager.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.OnlineNotLogged), false);
        Assert.False(Manager.IsDeviceRestarting(sn));
    }

    [Fact]
    public void LanguageSwitchLogsOutDevicesThatDoNotSupportTheRegion()
    {
        var old = PlatformUtil.CurrentRegion;
        var cnOnly = new DeviceModel { Sn = "ST-5", Status = DeviceStatus.OnlineLogged, SFConfig = new SupportedFunctionConfig { Regions = ["CN"] } };
        var both = new DeviceModel { Sn = "ST-6", Status = DeviceStatus.OnlineLogged, SFConfig = new SupportedFunctionConfig { Regions = ["CN", "US"] } };
        Manager.AddOrUpdateDeviceModel(cnOnly);
        Manager.AddOrUpdateDeviceModel(both);

        // The region is switched to US only for the call and restored at once, since PlatformUtil
        // is shared. Devices whose supported regions lack US, here ST-5, are expected to be logged
        // out in place on the same objects.
        PlatformUtil.CurrentRegion = "US";
        Manager.UpdateLoginStateFromLanguage();
        PlatformUtil.CurrentRegion = old;

        Assert.Equal(DeviceStatus.OnlineNotLogged, cnOnly.Status);
        Assert.Equal(DeviceStatus.OnlineLogged, both.Status);
    }
}
