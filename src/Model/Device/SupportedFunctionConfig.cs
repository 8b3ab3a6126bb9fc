/*
 * Capabilities a device reports; DeviceModel.IsSupportCurrentRegion reads Regions, which starts as
 * an empty list.
 */
namespace brireria.Core.Device.Model.Device;

public class SupportedFunctionConfig
{
    /// <summary>
    /// 设备支持的地区代码；为空表示不限地区。
    /// </summary>
    public List<string> Regions { get; set; } = new List<string>();
}
