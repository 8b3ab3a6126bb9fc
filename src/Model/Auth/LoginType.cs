/*
 * Second half of the key TcpConnectManager uses to keep a separate connection per device.
 */
namespace brireria.Core.Device.Model.Auth;

public enum LoginType
{
    Sysset,
    BizLogic
}
