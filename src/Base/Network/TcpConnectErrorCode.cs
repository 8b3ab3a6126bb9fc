/*
 * Outcome codes that TcpConnectManager reports through CompleteEvent for connect attempts and
 * disconnects.
 */
namespace Brireria.Base.Network;

public enum TcpConnectErrorCode
{
    Success,
    ConnectFailed,
    Disconnected
}
