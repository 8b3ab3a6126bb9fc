/*
 * Callback signature pairing a device serial number with a DeviceAction.
 */
namespace brireria.Core.Device.Model.Device;

public delegate void DeviceActionChangeCallback(string sn, DeviceAction deviceAction);
