// Stand-in for a display device on the network: no such device exists on these machines.
// Bound to one loopback address (127.0.0.x) on the search port, it answers each search request to
// its sender with a UTF-8 JSON description built from its properties at that moment, and accepts
// TCP connections on its TcpPort and SyssetTcpPort (0 takes a free port, written back on Start).
using System.Net;
using System.Net.Sockets;
using System.Text;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Stubs.Device;

public class SimulatedDevice
{
    private static readonly JsonSerializerSettings CamelCase =
        new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

    private UdpClient _udp;
    private readonly List<TcpListener> _tcpListeners = new List<TcpListener>();

    public SimulatedDevice(string ipAddress, string sn)
    {
        IpAddress = ipAddress;
        Sn = sn;
    }

    [JsonIgnore]
    public string IpAddress { get; }

    public string Sn { get; set; }
    public string AliasName { get; set; }
    public string ProductName { get; set; } = "Simulated display";
    public string Platform { get; set; } = "linux";
    public int ModelId { get; set; } = 1;
    public bool Privacy { get; set; }
    public DeviceType DeviceType { get; set; } = DeviceType.Player;
    public int DisplayWidth { get; set; } = 1920;
    public int DisplayHeight { get; set; } = 1080;
    public int MaxWidth { get; set; } = 3840;
    public int TcpPort { get; set; }
    public int FtpPort { get; set; } = 21;
    public int SyssetTcpPort { get; set; }
    public int SyssetFtpPort { get; set; } = 2121;
    public int TerminalEntrancePortHttps { get; set; }
    public List<IpBean> IpBeans { get; set; }

    public void Start()
    {
        var address = IPAddress.Parse(IpAddress);
        TcpPort = Listen(address, TcpPort);
        SyssetTcpPort = Listen(address, SyssetTcpPort);
        _udp = new UdpClient(new IPEndPoint(address, DeviceDiscovery.DeviceSearchPort));
        var udp = _udp;
        Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult request;
                try
                {
                    request = await udp.ReceiveAsync();
                }
                catch (Exception) when (udp != _udp)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                if (Encoding.UTF8.GetString(request.Buffer) != DeviceDiscovery.SearchRequest) continue;
                var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, CamelCase));
                await udp.SendAsync(answer, answer.Length, request.RemoteEndPoint);
            }
        });
    }

    public void Stop()
    {
        var udp = _udp;
        _udp = null;
        udp?.Dispose();
        _tcpListeners.ForEach(x => x.Stop());
        _tcpListeners.Clear();
    }

    private int Listen(IPAddress address, int port)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        _tcpListeners.Add(listener);
        var accepted = new List<TcpClient>();
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    accepted.Add(await listener.AcceptTcpClientAsync());
                }
            }
            catch (Exception)
            {
                accepted.ForEach(x => x.Dispose());
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
