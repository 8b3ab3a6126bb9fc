/*
 * SQLite row for a device or program group keyed by Id, mapped field for field from and to
 * DeviceGroupModel.
 */
using brireria.Core.Device.Model.Device;
using SQLite;

namespace brireria.Core.Device.DAL.DBModel;

public class DeviceGroupModelEntity
{
    [PrimaryKey]
    public string Id { get; set; }

    public string Pid { get; set; }

    public string Name { get; set; }

    public GroupType GroupType { get; set; }

    public int OrderIndex { get; set; }
}
