/*
 * Carries a partial change to a device. The nullable value types make leaving a flag or status out
 * distinct from setting it to false or Offline. The second constructor sets only the status.
 */
namespace brireria.Core.Device.Model.Device;

/// <summary>
/// 需要更新的设备字段，null 表示不更新。
/// </summary>
public class DeviceUpdateModel
{
    public DeviceUpdateModel()
    {
    }

    public DeviceUpdateModel(DeviceStatus deviceStatus)
    {
        DeviceStatus = deviceStatus;
    }

    public DeviceStatus? DeviceStatus { get; set; }

    public bool? AutoLogin { get; set; }

    public bool? IsSyssetConnected { get; set; }

    public bool? IsBizLogicConnected { get; set; }

    public string Token { get; set; }

    public string User { get; set; }

    public string Password { get; set; }

    public FirmwareVersionInfo FirmwareVersionInfo { get; set; }

    public SupportedFunctionConfig SfConfigInfo { get; set; }
}
