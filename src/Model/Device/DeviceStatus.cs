/*
 * Device state; DeviceDiscovery marks every answering device OnlineNotLogged.
 */
namespace brireria.Core.Device.Model.Device;

public enum DeviceStatus
{
    Offline,
    OnlineNotLogged,
    OnlineLogged
}
