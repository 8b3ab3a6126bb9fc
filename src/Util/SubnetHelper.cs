/*
 * Lists the IPv4 addresses and masks of up, non-loopback interfaces and tests whether an address
 * shares a subnet with any of them. While monitoring, it raises OnSubnetChanged when a system
 * address-change event alters the set of network/mask pairs. Start and Stop are idempotent, and
 * Dispose stops monitoring.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Brireria.Core.Device.Util;

/// <summary>
/// 网卡网段查询与网段变化监听。
/// </summary>
public class SubnetHelper : IDisposable
{
    private readonly object _lock = new object();
    private bool _monitoring;
    private HashSet<string> _lastSubnets = new HashSet<string>();

    public event EventHandler OnSubnetChanged;

    /// <summary>
    /// 已启用网卡（不含回环）的 IPv4 地址及其掩码。
    /// </summary>
    public static List<UnicastIPAddressInformation> GetNetworkInterfaceInfo()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up &&
                        x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address))
            .ToList();
    }

    public static bool IsDeviceInAnySubnet(string ip, List<UnicastIPAddressInformation> networkInterfaceInfo)
    {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        return networkInterfaceInfo.Any(x => Network(x.Address, x.IPv4Mask) == Network(address, x.IPv4Mask));
    }

    public void StartMonitoring()
    {
        lock (_lock)
        {
            if (_monitoring) return;
            _monitoring = true;
            _lastSubnets = CurrentSubnets();
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }
    }

    public void StopMonitoring()
    {
        lock (_lock)
        {
            if (!_monitoring) return;
            _monitoring = false;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
    }

    public void Dispose()
    {
        StopMonitoring();
    }

    private void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        var subnets = CurrentSubnets();
        lock (_lock)
        {
            // Only a change in the network/mask set raises the event; a new address inside the
            // same subnet does not.
            if (subnets.SetEquals(_lastSubnets)) return;
            _lastSubnets = subnets;
        }

        // Raised outside the lock, on the thread that delivered the system notification.
        OnSubnetChanged?.Invoke(this, EventArgs.Empty);
    }

    private static HashSet<string> CurrentSubnets()
    {
        return GetNetworkInterfaceInfo().Select(x => $"{Network(x.Address, x.IPv4Mask)}/{x.IPv4Mask}").ToHashSet();
    }

    private static uint Network(IPAddress address, IPAddress mask)
    {
        // Both values use the same machine byte order, so the AND still isolates the network part
        // for comparison.
        return BitConverter.ToUInt32(address.GetAddressBytes()) & BitConverter.ToUInt32(mask.GetAddressBytes());
    }
}
