/*
 * Table access for DeviceGroupIndexEntity, through the inherited BaseDBAccess members only.
 */
using brireria.Core.Device.DAL.DbAccess;
using Brireria.Core.Device.DAL.DBModel;

namespace Brireria.Core.Device.DAL.DbAccess;

public class DeviceGroupIndexDBAccess : BaseDBAccess<DeviceGroupIndexEntity, DeviceGroupIndexDBAccess>
{
}
