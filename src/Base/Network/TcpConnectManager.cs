/*
 * Keeps at most one open TcpClient per serial number and login type pair. The stored client is
 * replaced only when a new connect succeeds. Every connect outcome and every Disconnect call is
 * reported through CompleteEvent.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Auth;

namespace Brireria.Base.Network;

/// <summary>
/// 设备 TCP 连接：每个 sn 与登录类型保持一条连接，连接结果通过 CompleteEvent 通知。
/// </summary>
public class TcpConnectManager
{
    public static TcpConnectManager Instance { get; } = new TcpConnectManager();

    private readonly ConcurrentDictionary<(string Sn, LoginType LoginType), TcpClient> _clients =
        new ConcurrentDictionary<(string Sn, LoginType LoginType), TcpClient>();

    public event Action<string, TcpConnectErrorCode, LoginType> CompleteEvent;

    public async Task Connect(string sn, string ip, int port, LoginType loginType)
    {
        var client = new TcpClient();
        TcpConnectErrorCode result;
        try
        {
            await client.ConnectAsync(ip, port).ConfigureAwait(false);
            // The old client is removed and disposed only after the new one has connected, so a
            // failed attempt leaves an existing connection in place.
            if (_clients.TryRemove((sn, loginType), out var old))
            {
                old.Dispose();
            }

            _clients[(sn, loginType)] = client;
            result = TcpConnectErrorCode.Success;
        }
        catch (Exception ex)
        {
            client.Dispose();
            NLogHelper.LogError($"TCP连接失败 {sn} {ip}:{port} {loginType}", ex);
            result = TcpConnectErrorCode.ConnectFailed;
        }

        // Raised on whatever thread finished the connect, since ConfigureAwait(false) does not
        // return to the caller's context.
        CompleteEvent?.Invoke(sn, result, loginType);
    }

    public void Disconnect(string sn, LoginType loginType)
    {
        if (_clients.TryRemove((sn, loginType), out var client))
        {
            client.Dispose();
        }

        // Disconnected is reported even when no client was stored for that pair.
        CompleteEvent?.Invoke(sn, TcpConnectErrorCode.Disconnected, loginType);
    }
}
