/*
 * Checks the device database through DeviceManager. Device records, groups and program links are
 * written, changed and removed, then read back from the manager's cache or by reloading one device
 * type. All tests share the temporary database file set in TestBase and run one at a time, so each
 * test uses serial numbers and group ids with their own prefix to keep its rows apart. Where a
 * stored value is read straight from a table, the test polls with Until, because it expects the
 * write to land some time after the call returns.
 */
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.DAL.DbAccess;
using Brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Model.Device;
using Xunit;

namespace Tests;

public class DatabaseTests : TestBase
{
    [Fact]
    public async Task DeviceRecordsAreSavedAndReloadedByType()
    {
        // A null model and an empty list are both expected to be refused with false.
        Assert.False(Manager.AddOrUpdateDeviceModel(null));
        Assert.False(Manager.UpdateDeviceModel([]));
        // The player carries capabilities and a firmware version so the reload below can show that
        // both survive the round trip. It is saved with AddOrUpdateDeviceModelAndSupportedConfig,
        // and the controller with the plain call.
        var player = new DeviceModel
        {
            Sn = "DB-1", DeviceType = DeviceType.Player, OrderIndex = 3, AliasName = "first",
            SFConfig = new SupportedFunctionConfig { Regions = ["CN"] }, Version = new FirmwareVersionInfo { Version = "1.2" }
        };
        var controller = new DeviceModel { Sn = "DB-2", DeviceType = DeviceType.Controller };
        Assert.True(Manager.AddOrUpdateDeviceModelAndSupportedConfig(player));
        Assert.True(Manager.AddOrUpdateDeviceModel(controller));
        // DB-3 is added and removed at once, so the single-match check after the reload also
        // proves that a removed record does not come back.
        Assert.True(Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = "DB-3", DeviceType = DeviceType.Player }));
        Assert.True(Manager.RemoveDeviceModelBySn("DB-3"));
        // The alias changes only on the in-memory object. SaveDeviceModelBySn is expected to write
        // the cached model for that serial, so the reload shows "saved", while an unknown serial
        // gives false.
        player.AliasName = "saved";
        Assert.True(Manager.SaveDeviceModelBySn("DB-1"));
        Assert.False(Manager.SaveDeviceModelBySn("DB-unknown"));
        controller.AliasName = "updated";
        Assert.True(Manager.UpdateDeviceModel([controller]));
        // The order index is read from the group-index table, keyed by serial, and the test waits
        // up to 10 seconds for it to show up.
        await Until(() => DeviceGroupIndexDBAccess.Instance.Select(x => x.Id == "DB-1").FirstOrDefault()?.OrderIndex == 3);

        // Only players are reloaded. This leaves DB-1 as the one DB- serial in the result, because
        // DB-2 is a controller and DB-3 was removed.
        var players = Manager.InitDeviceModels([DeviceType.Player]);

        var loaded = Assert.Single(players, x => x.Sn.StartsWith("DB-"));
        Assert.Equal(("DB-1", "saved", 3), (loaded.Sn, loaded.AliasName, loaded.OrderIndex));
        Assert.Equal(["CN"], loaded.SFConfig.Regions);
        Assert.Equal("1.2", loaded.Version.Version);
        // Same instance: the reloaded object is the one the manager hands out from its cache
        // afterwards.
        Assert.Same(loaded, Manager.QueryDeviceModels(x => x.Sn == "DB-1").Single());
        // After a players-only reload, the controller DB-2 is expected to be gone from the cache.
        // Reloading controllers still finds it with the alias written by UpdateDeviceModel.
        Assert.False(Manager.QueryDeviceModelsBySn("DB-2", out _));
        Assert.Equal("updated", Manager.InitDeviceModels([DeviceType.Controller]).Single(x => x.Sn == "DB-2").AliasName);
    }

    [Fact]
    public void UnreadableCapabilitiesKeepTheModelDefaults()
    {
        Manager.AddOrUpdateDeviceModel(new DeviceModel { Sn = "DB-4", DeviceType = DeviceType.Controller });
        // The capability row holds text that is not valid JSON and an empty version string.
        // Loading is expected not to throw and to leave both properties null.
        DeviceCapabilitiesDBAccess.Instance.AddOrUpdate(new DeviceCapabilitiesEntity { Sn = "DB-4", CapabilitiesJson = "{not json", VersionJson = "" });

        var loaded = Manager.InitDeviceModels([DeviceType.Controller]).Single(x => x.Sn == "DB-4");

        Assert.Null(loaded.SFConfig);
        Assert.Null(loaded.Version);
    }

    [Fact]
    public async Task GroupsAreStoredOrderedAndCheckedForDuplicateNames()
    {
        // An empty group table is expected to give null rather than an empty list. This is why the
        // test removes every group it adds before it ends.
        Assert.Null(Manager.QueryDeviceGroupModels(_ => true));
        var hall = new DeviceGroupModel { Id = "G-1", Pid = "root", Name = "Hall", GroupType = GroupType.Device, OrderIndex = 2 };
        Assert.True(Manager.AddOrUpdateDeviceGroupModel(hall));
        Assert.True(Manager.AddOrUpdateDeviceGroupModel(new DeviceGroupModel { Id = "G-2", Pid = "G-1", Name = "Hall", GroupType = GroupType.Device }));
        Assert.True(Manager.AddOrUpdateDeviceGroupModel(new DeviceGroupModel { Id = "G-3", Pid = "root", Name = "Hall", GroupType = GroupType.Program }));
        var sameName = new DeviceGroupModel { Id = "G-4", Pid = "root", Name = "Hall", GroupType = GroupType.Device };

        // A group's own record does not count as a clash. G-4 clashes only with G-1: G-2 has the
        // same name under another parent, and G-3 has it with another type. So after G-1 is
        // renamed to Lobby, G-4 no longer clashes.
        Assert.False(Manager.CheckGroupNameExists(hall));
        Assert.True(Manager.CheckGroupNameExists(sameName));
        await Until(() => Manager.QueryDeviceGroupModels(x => x.Id == "G-1").Single().OrderIndex == 2);
        // Only G-3 is a program group, so filtering by type returns just its id.
        Assert.Equal(["G-3"], Manager.GetDeviceGroupModels(GroupType.Program).Select(x => x.Id));

        hall.Name = "Lobby";
        Assert.True(Manager.UpdateDeviceGroupModel([hall]));
        Assert.False(Manager.CheckGroupNameExists(sameName));
        Assert.True(Manager.RemoveDeviceGroupModel("G-1"));
        // A second removal of the same id finds nothing and gives false.
        Assert.False(Manager.RemoveDeviceGroupModel("G-1"));
        // The remaining groups are removed without checks, only to empty the table for the null
        // check below and for later tests.
        Manager.RemoveDeviceGroupModel("G-2");
        Manager.RemoveDeviceGroupModel("G-3");
        Assert.Null(Manager.QueryDeviceGroupModels(_ => true));
    }

    [Fact]
    public void ProgramLinkIsReplacedBySecondLink()
    {
        // The second call passes no program type. The test expects it to replace the whole link,
        // so the type reads 0, not the 1 given first. A serial with no link gives null.
        Manager.UpdateDeviceRelatedPrograms("DB-5", "program-a", 1);
        Manager.UpdateDeviceRelatedPrograms("DB-5", "program-b");

        var link = Manager.QueryDeviceRelatedPrograms("DB-5");

        Assert.Equal(("program-b", 0), (link.ProgramId, link.ProgramType));
        Assert.Null(Manager.QueryDeviceRelatedPrograms("DB-6"));
    }
}
