/*
 * SQLite row with the persisted fields of a DeviceModel, keyed by serial number so that
 * InsertOrReplace overwrites a device's earlier row.
 */
using brireria.Core.Device.Model.Device;
using SQLite;

namespace brireria.Core.Device.DAL.DBModel;

/// <summary>
/// DeviceModel's Version, SFConfig, IpBeans, connection flags and TimeOfDiscovery have no column
/// here; the first two fit DeviceCapabilitiesEntity as JSON instead.
/// </summary>
public class DeviceModelEntity
{
    [PrimaryKey]
    public string Sn { get; set; }

    public DeviceType DeviceType { get; set; }

    public int OrderIndex { get; set; }

    public string AliasName { get; set; }

    public string IpAddress { get; set; }

    public bool IsAppointIp { get; set; }

    public DeviceStatus Status { get; set; }

    public string Token { get; set; }

    public string User { get; set; }

    public string Password { get; set; }

    public bool AutoLogin { get; set; }

    public string ProductName { get; set; }

    public string Platform { get; set; }

    public int ModelId { get; set; }

    public bool Privacy { get; set; }

    public int DisplayWidth { get; set; }

    public int DisplayHeight { get; set; }

    public int MaxWidth { get; set; }

    public int TerminalEntrancePortHttps { get; set; }

    public int TcpPort { get; set; }

    public int SyssetTcpPort { get; set; }

    public int FtpPort { get; set; }

    public int SyssetFtpPort { get; set; }
}
