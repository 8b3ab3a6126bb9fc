/*
 * Packs a device's version and capability objects into one storage row by serializing each to JSON
 * with default Newtonsoft settings. A null object becomes the text null.
 */
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;

namespace brireria.Core.Device.Util;

public static class DeviceCapabilitiesModelConvert
{
    public static DeviceCapabilitiesEntity ToDbEntity(string sn, FirmwareVersionInfo version, SupportedFunctionConfig sfConfig)
    {
        return new DeviceCapabilitiesEntity
        {
            Sn = sn,
            CapabilitiesJson = iJsonConvert.SerializeObject(sfConfig),
            VersionJson = iJsonConvert.SerializeObject(version)
        };
    }
}
