/*
 * In-memory group record whose five fields DeviceGroupModelConvert copies one to one to and from
 * DeviceGroupModelEntity.
 */
namespace brireria.Core.Device.Model.Device;

public class DeviceGroupModel
{
    public string Id { get; set; }

    /// <summary>
    /// 父分组 Id
    /// </summary>
    public string Pid { get; set; }

    public string Name { get; set; }

    public GroupType GroupType { get; set; }

    public int OrderIndex { get; set; }
}
