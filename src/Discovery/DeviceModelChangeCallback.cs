/*
 * Callback DeviceDiscovery invokes with each valid answer while a search callback is set.
 */
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Discovery;

public delegate void DeviceModelChangeCallback(DeviceModel deviceModel);
