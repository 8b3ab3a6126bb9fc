// The host's part, and no more: the application object, the database file, a loopback broadcast
// address, then a search that finds two simulated devices and saves what it found.
using System.Windows;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using Stubs.Device;

// Sets the process-wide values the library reads: a WPF Application so Application.Current exists,
// the database path and the broadcast address. It then starts two simulated devices and searches
// for four seconds. Each SIM- model is written back and one group is added before the search
// stops. Finally it prints what InitDeviceModels and GetDeviceGroupModels return and stops the
// devices.
_ = new Application();
// DeviceDatabase opens its connection on first use with whatever path is set at that moment, so
// this must run before anything touches the database.
DeviceDatabase.DatabasePath = Path.Combine(AppContext.BaseDirectory, "example.db");
// Makes each run start from an empty database; File.Delete does nothing when the file is absent.
File.Delete(DeviceDatabase.DatabasePath);
// SendSearch puts this address first in every round's target list, so requests go to loopback
// instead of 255.255.255.255.
DeviceDiscovery.BroadcastAddress = "127.0.0.1";

var devices = new[] { new SimulatedDevice("127.0.0.1", "SIM-0001"), new SimulatedDevice("127.0.0.2", "SIM-0002") };
foreach (var device in devices)
{
    device.AliasName = "Display " + device.Sn;
    device.Start();
}

var manager = DeviceManager.Instance;
manager.InitDeviceModels([DeviceType.Player]);
manager.AddSearchIps(["127.0.0.2"]);
manager.StartSearch(model =>
    Console.WriteLine($"found {model.Sn} {model.AliasName} {model.IpAddress} {model.Status}"));
// Gives the search four seconds to collect answers before the results are read.
await Task.Delay(4000);

// ToList takes a snapshot of the matching models before the loop writes each one back.
foreach (var model in manager.QueryDeviceModels(x => x.Sn.StartsWith("SIM-")).ToList())
{
    manager.AddOrUpdateDeviceModel(model);
}

manager.AddOrUpdateDeviceGroupModel(new DeviceGroupModel { Id = "group-1", Pid = "root", Name = "Lobby", GroupType = GroupType.Device, OrderIndex = 1 });
manager.StopSearch();

foreach (var model in manager.InitDeviceModels([DeviceType.Player]))
{
    Console.WriteLine($"saved device {model.Sn} {model.AliasName} {model.IpAddress}");
}

foreach (var group in manager.GetDeviceGroupModels(GroupType.Device))
{
    Console.WriteLine($"saved group {group.Id} {group.Name}");
}

foreach (var device in devices)
{
    device.Stop();
}
