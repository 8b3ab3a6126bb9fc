/*
 * Maps the persisted subset of DeviceModel fields to DeviceModelEntity and back, with a list form;
 * the model's user property pairs with the entity's User column.
 */
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Util;

public static class DeviceModelConvert
{
    public static DeviceModelEntity DeviceModelToDB(DeviceModel model)
    {
        // Version, SFConfig, IpBeans, IsSyssetConnected, IsBizLogicConnected and TimeOfDiscovery
        // are not copied; the first two fit DeviceCapabilitiesEntity instead.
        return new DeviceModelEntity
        {
            Sn = model.Sn,
            DeviceType = model.DeviceType,
            OrderIndex = model.OrderIndex,
            AliasName = model.AliasName,
            IpAddress = model.IpAddress,
            IsAppointIp = model.IsAppointIp,
            Status = model.Status,
            Token = model.Token,
            User = model.user,
            Password = model.Password,
            AutoLogin = model.AutoLogin,
            ProductName = model.ProductName,
            Platform = model.Platform,
            ModelId = model.ModelId,
            Privacy = model.Privacy,
            DisplayWidth = model.DisplayWidth,
            DisplayHeight = model.DisplayHeight,
            MaxWidth = model.MaxWidth,
            TerminalEntrancePortHttps = model.TerminalEntrancePortHttps,
            TcpPort = model.TcpPort,
            SyssetTcpPort = model.SyssetTcpPort,
            FtpPort = model.FtpPort,
            SyssetFtpPort = model.SyssetFtpPort
        };
    }

    public static List<DeviceModelEntity> DeviceModelToDB(List<DeviceModel> models)
    {
        // Keeps the input order; a null model in the list throws inside the mapping.
        return models.Select(DeviceModelToDB).ToList();
    }

    public static DeviceModel DeviceModelByDB(DeviceModelEntity entity)
    {
        // The returned model has null Version, SFConfig and IpBeans, false connection flags and a
        // TimeOfDiscovery of DateTime.MinValue. Because SFConfig is null, IsSupportCurrentRegion
        // on it returns true. Status comes back exactly as stored, not rechecked.
        return new DeviceModel
        {
            Sn = entity.Sn,
            DeviceType = entity.DeviceType,
            OrderIndex = entity.OrderIndex,
            AliasName = entity.AliasName,
            IpAddress = entity.IpAddress,
            IsAppointIp = entity.IsAppointIp,
            Status = entity.Status,
            Token = entity.Token,
            user = entity.User,
            Password = entity.Password,
            AutoLogin = entity.AutoLogin,
            ProductName = entity.ProductName,
            Platform = entity.Platform,
            ModelId = entity.ModelId,
            Privacy = entity.Privacy,
            DisplayWidth = entity.DisplayWidth,
            DisplayHeight = entity.DisplayHeight,
            MaxWidth = entity.MaxWidth,
            TerminalEntrancePortHttps = entity.TerminalEntrancePortHttps,
            TcpPort = entity.TcpPort,
            SyssetTcpPort = entity.SyssetTcpPort,
            FtpPort = entity.FtpPort,
            SyssetFtpPort = entity.SyssetFtpPort
        };
    }
}
