namespace brireria.Core.Device.Model.Device;

/// <summary>
/// 设备上报的一个地址，priority 越小越优先。
/// </summary>
public class IpBean
{
    public string ip { get; set; }

    public int priority { get; set; }
}
