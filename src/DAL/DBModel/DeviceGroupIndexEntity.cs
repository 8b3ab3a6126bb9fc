using SQLite;

namespace Brireria.Core.Device.DAL.DBModel;

/// <summary>
/// 分组与设备的拖拽排序，Id 为分组 Id 或设备 sn。
/// </summary>
public class DeviceGroupIndexEntity
{
    [PrimaryKey]
    public string Id { get; set; }

    public int OrderIndex { get; set; }
}
