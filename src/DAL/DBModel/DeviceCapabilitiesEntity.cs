using SQLite;

namespace brireria.Core.Device.DAL.DBModel;

public class DeviceCapabilitiesEntity
{
    [PrimaryKey]
    public string Sn { get; set; }

    /// <summary>
    /// SupportedFunctionConfig 的 JSON
    /// </summary>
    public string CapabilitiesJson { get; set; }

    /// <summary>
    /// FirmwareVersionInfo 的 JSON
    /// </summary>
    public string VersionJson { get; set; }
}
