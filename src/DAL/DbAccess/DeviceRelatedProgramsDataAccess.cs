/*
 * Adds named wrappers over BaseDBAccess for a device's related program: an upsert keyed by serial
 * number and a lookup of the single matching row.
 */
using brireria.Core.Device.DAL.DbAccess;
using Brireria.Core.Device.DAL.DBModel;

namespace Brireria.Core.Device.DAL.DbAccess;

/// <summary>
/// 设备关联节目，每台设备一条。
/// </summary>
public class DeviceRelatedProgramsDataAccess : BaseDBAccess<DeviceRelatedProgramsEntity, DeviceRelatedProgramsDataAccess>
{
    public bool AddOrUpdateDeviceRelatedProgram(DeviceRelatedProgramsEntity entity)
    {
        return AddOrUpdate(entity);
    }

    public DeviceRelatedProgramsEntity QueryDeviceRelatedProgram(string sn)
    {
        // Returns null when the serial number has no row.
        return Select(x => x.Sn == sn).FirstOrDefault();
    }
}
