/*
 * Table access for DeviceGroupModelEntity, using only inherited BaseDBAccess operations.
 */
using brireria.Core.Device.DAL.DBModel;

namespace brireria.Core.Device.DAL.DbAccess;

public class DeviceGroupModelDBAccess : BaseDBAccess<DeviceGroupModelEntity, DeviceGroupModelDBAccess>
{
}
