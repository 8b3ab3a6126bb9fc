/*
 * Kind of device; Unknown is the value of an unset field.
 */
namespace brireria.Core.Device.Model.Device;

public enum DeviceType
{
    Unknown,
    Player,
    Controller
}
