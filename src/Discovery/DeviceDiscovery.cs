/*
 * Owns one UDP socket that sends the search request to port 18600 and receives answers on a
 * background loop. A timer sends periodic rounds to the broadcast address plus a set of added IPs,
 * while StartSearchByIps sends once to each address in a range. Each answer is parsed as a
 * DeviceModel and stamped with the sender's address and OnlineNotLogged status. It then goes to
 * the timer callback and, when the sender lies inside the last range, to the range listener.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Discovery;

/// <summary>
/// UDP 设备搜索：一个套接字发送搜索请求并接收设备应答（UTF-8 JSON）。
/// </summary>
public class DeviceDiscovery
{
    /// <summary>
    /// 设备接收搜索请求的端口
    /// </summary>
    public const int DeviceSearchPort = 18600;

    /// <summary>
    /// 默认的应答监听端口
    /// </summary>
    public const int DefaultUdpSearchListenerPort = 18601;

    public const string SearchRequest = "DEVICE_SEARCH_REQUEST";

    public static DeviceDiscovery Instance { get; } = new DeviceDiscovery();

    /// <summary>
    /// 广播地址，默认 255.255.255.255。
    /// </summary>
    public static string BroadcastAddress { get; set; } = "255.255.255.255";

    /// <summary>
    /// _lock guards the socket, port, timer, callback and range; _searchIps is guarded by locking
    /// the set itself, and the two locks are never held together here.
    /// </summary>
    private readonly object _lock = new object();
    private readonly HashSet<string> _searchIps = new HashSet<string>();
    private UdpClient _udpClient;
    private int _listenerPort = DefaultUdpSearchListenerPort;
    private System.Threading.Timer _searchTimer;
    private DeviceModelChangeCallback _searchCallback;
    private DeviceDiscoveryListener _rangeListener;
    private (uint Start, uint End) _range;

    public bool GetUseDefaultUdpSearchListenerPort()
    {
        // Opens the socket if needed; reports false when binding 18601 failed and EnsureListening
        // fell back to a free port.
        return ((IPEndPoint)EnsureListening().Client.LocalEndPoint).Port == DefaultUdpSearchListenerPort;
    }

    public void RestartUdpListener(int port)
    {
        lock (_lock)
        {
            // Disposing the old socket ends its receive loop, which either gets
            // ObjectDisposedException or sees it is no longer _udpClient.
            _udpClient?.Dispose();
            _udpClient = null;
            _listenerPort = port;
        }

        EnsureListening();
    }

    public void StartSearchTimer(DeviceModelChangeCallback callback, int intervalMs)
    {
        lock (_lock)
        {
            _searchCallback = callback;
            _searchTimer?.Dispose();
            // Due time 0 sends the first round at once and then every intervalMs; timer callbacks
            // run on thread-pool threads and can overlap.
            _searchTimer = new System.Threading.Timer(_ => SendSearch(), null, 0, intervalMs);
        }
    }

    public void StopSearchTimer()
    {
        lock (_lock)
        {
            _searchTimer?.Dispose();
            _searchTimer = null;
            // Answers stop reaching the callback, but the socket and receive loop stay open for
            // range searches.
            _searchCallback = null;
        }
    }

    public void AddSearchIps(List<string> ips)
    {
        lock (_searchIps)
        {
            // Set semantics drop duplicates, so an IP added twice is still sent to once per round.
            _searchIps.UnionWith(ips);
        }
    }

    public void AddSearchIpRange(string startIp, string endIp)
    {
        AddSearchIps(EnumerateIps(startIp, endIp).ToList());
    }

    public void RemoveSearchIps(List<string> ips)
    {
        lock (_searchIps)
        {
            _searchIps.ExceptWith(ips);
        }
    }

    public bool ContainsIp(string ip)
    {
        lock (_searchIps)
        {
            return _searchIps.Contains(ip);
        }
    }

    /// <summary>
    /// 向区间内每个地址发送一次搜索请求，区间内设备的应答交给 listener。
    /// </summary>
    public void StartSearchByIps(DeviceDiscoveryListener listener, string startIp, string endIp)
    {
        lock (_lock)
        {
            _rangeListener = listener;
            // A start above the end gives a range that no answer falls in and sends nothing.
            _range = (ToUInt(startIp), ToUInt(endIp));
        }

        Send(EnumerateIps(startIp, endIp));
    }

    private void SendSearch()
    {
        List<string> targets;
        lock (_searchIps)
        {
            // Copied under the lock so the set is not held while sending.
            targets = _searchIps.ToList();
        }

        // The broadcast address always goes first; if the set also holds it, it is sent twice.
        targets.Insert(0, BroadcastAddress);
        Send(targets);
    }

    private void Send(IEnumerable<string> ips)
    {
        var request = Encoding.UTF8.GetBytes(SearchRequest);
        var udpClient = EnsureListening();
        foreach (var ip in ips)
        {
            // An unparsable target or socket error is logged and skipped, and the remaining
            // targets still get the request.
            try
            {
                udpClient.Send(request, request.Length, new IPEndPoint(IPAddress.Parse(ip), DeviceSearchPort));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"发送搜索请求到 {ip} 失败", ex);
            }
        }
    }

    private UdpClient EnsureListening()
    {
        lock (_lock)
        {
            if (_udpClient != null) return _udpClient;
            try
            {
                _udpClient = new UdpClient(_listenerPort);
            }
            catch (SocketException ex)
            {
                NLogHelper.LogError($"UDP 监听端口 {_listenerPort} 被占用，改用空闲端口", ex);
                // Port 0 lets the system pick any free port; GetUseDefaultUdpSearchListenerPort
                // then reports false.
                _udpClient = new UdpClient(0);
            }

            _udpClient.EnableBroadcast = true;
            // The loop gets this exact instance so it can later tell whether it has been replaced.
            var udpClient = _udpClient;
            Task.Run(() => ReceiveLoop(udpClient));
            return _udpClient;
        }
    }

    private async Task ReceiveLoop(UdpClient udpClient)
    {
        while (true)
        {
            UdpReceiveResult result;
            try
            {
                result = await udpClient.ReceiveAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                // 套接字已被替换或关闭时结束接收；其余错误（如 ICMP 端口不可达）继续接收
                lock (_lock)
                {
                    if (udpClient != _udpClient) return;
                }

                NLogHelper.LogDebug($"UDP 接收异常 {ex.SocketErrorCode}");
                continue;
            }

            // Runs on the receive loop, so the callback and listener execute there and the next
            // datagram waits until they return.
            OnAnswer(result);
        }
    }

    private void OnAnswer(UdpReceiveResult result)
    {
        var text = Encoding.UTF8.GetString(result.Buffer);
        var deviceModel = iJsonConvert.DeserializeObject<DeviceModel>(text);
        // Empty, non-JSON or Sn-less answers are dropped here, since DeserializeObject returns
        // null for the first two.
        if (string.IsNullOrEmpty(deviceModel?.Sn))
        {
            NLogHelper.LogInfo($"丢弃无效的设备应答 {result.RemoteEndPoint}: {text}");
            return;
        }

        // The sender's address overrides any IpAddress in the payload, and the status is forced to
        // OnlineNotLogged.
        deviceModel.IpAddress = result.RemoteEndPoint.Address.ToString();
        deviceModel.Status = DeviceStatus.OnlineNotLogged;

        DeviceModelChangeCallback callback;
        DeviceDiscoveryListener listener;
        lock (_lock)
        {
            callback = _searchCallback;
            var ip = ToUInt(deviceModel.IpAddress);
            listener = ip >= _range.Start && ip <= _range.End ? _rangeListener : null;
        }

        // Invoked after the lock is released, using the values read under it.
        callback?.Invoke(deviceModel);
        listener?.OnDeviceDiscovered(deviceModel);
    }

    private static IEnumerable<string> EnumerateIps(string startIp, string endIp)
    {
        for (long ip = ToUInt(startIp); ip <= ToUInt(endIp); ip++)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)ip);
            yield return new IPAddress(bytes).ToString();
        }
    }

    private static uint ToUInt(string ip)
    {
        // For IPv6 text only the first four of the 16 bytes are read.
        return BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(ip).GetAddressBytes());
    }
}
