/*
 * Device record built from search answers and database rows. It carries connection flags,
 * discovery time, capability and version data that the database row lacks. It checks region
 * support against PlatformUtil.CurrentRegion.
 */
using static brireria.Core.Device.Util.PlatformUtil;

namespace brireria.Core.Device.Model.Device;

public class DeviceModel
{
    public string Sn { get; set; }

    public DeviceType DeviceType { get; set; }

    public string AliasName { get; set; }

    public string IpAddress { get; set; }

    /// <summary>
    /// 是否通过指定IP搜索到
    /// </summary>
    public bool IsAppointIp { get; set; }

    public DeviceStatus Status { get; set; }

    public string Token { get; set; }

    /// <summary>
    /// DeviceModelConvert maps this to and from the entity's User column.
    /// </summary>
    public string user { get; set; }

    public string Password { get; set; }

    public bool AutoLogin { get; set; }

    public FirmwareVersionInfo Version { get; set; }

    public SupportedFunctionConfig SFConfig { get; set; }

    public bool IsSyssetConnected { get; set; }

    public bool IsBizLogicConnected { get; set; }

    public DateTime TimeOfDiscovery { get; set; }

    public int DisplayWidth { get; set; }

    public int DisplayHeight { get; set; }

    public int MaxWidth { get; set; }

    public List<IpBean> IpBeans { get; set; }

    public int TerminalEntrancePortHttps { get; set; }

    public int TcpPort { get; set; }

    public int SyssetTcpPort { get; set; }

    public int FtpPort { get; set; }

    public int SyssetFtpPort { get; set; }

    public bool Privacy { get; set; }

    public string Platform { get; set; }

    public string ProductName { get; set; }

    public int ModelId { get; set; }

    public int OrderIndex { get; set; }

    public DeviceModel Copy()
    {
        // Shallow copy: Version, SFConfig and IpBeans stay shared with the original, so changing
        // them through the copy changes both.
        return (DeviceModel)MemberwiseClone();
    }

    /// <summary>
    /// 设备未声明支持的地区，或声明中包含当前地区时为 true。
    /// </summary>
    public bool IsSupportCurrentRegion()
    {
        // Example: with Regions ["CN","US"], a CurrentRegion of "US" gives true and "DE" gives
        // false; a null SFConfig also gives true.
        return SFConfig?.Regions == null || SFConfig.Regions.Count == 0 || SFConfig.Regions.Contains(CurrentRegion);
    }
}
