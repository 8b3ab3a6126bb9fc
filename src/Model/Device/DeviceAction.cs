/*
 * Device actions reported with a serial number through DeviceActionChangeCallback; None is the
 * default value.
 */
namespace brireria.Core.Device.Model.Device;

public enum DeviceAction
{
    None,
    Reboot,
    UpgradeReboot,
    ScreenReboot,
    Reset
}
