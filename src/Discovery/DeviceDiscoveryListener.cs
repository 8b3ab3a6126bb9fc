/*
 * Receives answers from devices whose address lies in the range given to StartSearchByIps.
 */
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Discovery;

public interface DeviceDiscoveryListener
{
    void OnDeviceDiscovered(DeviceModel deviceModel);
}
