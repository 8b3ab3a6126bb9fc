/*
 * Keeps, for each up network interface, its IPv4 addresses joined into one comma-separated string.
 * On every system address-change event it builds a fresh snapshot, compares it with the stored one
 * and logs each interface whose string changed, appeared or vanished. Start and Stop are
 * idempotent and share one lock with the snapshot.
 */
using System.Net.NetworkInformation;
using Brireria.Base.Log;

namespace brireria.Core.Device.Util;

/// <summary>
/// 跟踪网卡获得的地址（DHCP 新租约表现为地址变化），并记录每次变化。
/// </summary>
public class DhcpManager
{
    private readonly object _lock = new object();
    private bool _tracking;
    private Dictionary<string, string> _addresses = new Dictionary<string, string>();

    public void StartTracking()
    {
        lock (_lock)
        {
            if (_tracking) return;
            _tracking = true;
            // The baseline is taken before subscribing, so only changes after this point are
            // logged.
            _addresses = CurrentAddresses();
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        NLogHelper.LogInfo($"DHCP 地址跟踪启动：{string.Join("; ", _addresses.Select(x => $"{x.Key}={x.Value}"))}");
    }

    public void StopTracking()
    {
        lock (_lock)
        {
            if (!_tracking) return;
            _tracking = false;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
    }

    private void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        // Built outside the lock to keep the locked section short.
        var addresses = CurrentAddresses();
        lock (_lock)
        {
            foreach (var name in _addresses.Keys.Union(addresses.Keys))
            {
                var oldAddress = _addresses.GetValueOrDefault(name);
                var newAddress = addresses.GetValueOrDefault(name);
                if (oldAddress != newAddress)
                {
                    NLogHelper.LogInfo($"网卡 {name} 地址变化：{oldAddress ?? "无"} -> {newAddress ?? "无"}");
                }
            }

            _addresses = addresses;
        }
    }

    private static Dictionary<string, string> CurrentAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up)
            .ToDictionary(x => x.Name, x => string.Join(",", x.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address)));
    }
}
