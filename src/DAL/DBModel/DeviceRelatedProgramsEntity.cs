/*
 * SQLite row linking a serial number to one program id and type; the Sn key allows one row per
 * device.
 */
using SQLite;

namespace Brireria.Core.Device.DAL.DBModel;

public class DeviceRelatedProgramsEntity
{
    [PrimaryKey]
    public string Sn { get; set; }

    public string ProgramId { get; set; }

    public int ProgramType { get; set; }
}
