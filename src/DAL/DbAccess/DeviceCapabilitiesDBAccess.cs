/*
 * Table access for DeviceCapabilitiesEntity, using only the inherited BaseDBAccess operations.
 */
using brireria.Core.Device.DAL.DBModel;

namespace brireria.Core.Device.DAL.DbAccess;

public class DeviceCapabilitiesDBAccess : BaseDBAccess<DeviceCapabilitiesEntity, DeviceCapabilitiesDBAccess>
{
}
