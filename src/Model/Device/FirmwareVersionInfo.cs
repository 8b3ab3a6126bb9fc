/*
 * Firmware version text, stored as JSON in DeviceCapabilitiesEntity.VersionJson by
 * DeviceCapabilitiesModelConvert.
 */
namespace brireria.Core.Device.Model.Device;

public class FirmwareVersionInfo
{
    public string Version { get; set; }
}
