/*
 * Copies the five group fields between DeviceGroupModel and DeviceGroupModelEntity in both
 * directions, with a list form for converting many groups at once.
 */
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Util;

public static class DeviceGroupModelConvert
{
    public static DeviceGroupModelEntity DeviceGroupModelToDB(DeviceGroupModel model)
    {
        return new DeviceGroupModelEntity
        {
            Id = model.Id,
            Pid = model.Pid,
            Name = model.Name,
            GroupType = model.GroupType,
            OrderIndex = model.OrderIndex
        };
    }

    public static List<DeviceGroupModelEntity> DeviceGroupModelToDB(List<DeviceGroupModel> models)
    {
        // Keeps the input order, building a new entity per element; a null element throws inside
        // the mapping.
        return models.Select(DeviceGroupModelToDB).ToList();
    }

    public static DeviceGroupModel DeviceGroupModelByDB(DeviceGroupModelEntity entity)
    {
        return new DeviceGroupModel
        {
            Id = entity.Id,
            Pid = entity.Pid,
            Name = entity.Name,
            GroupType = entity.GroupType,
            OrderIndex = entity.OrderIndex
        };
    }
}
