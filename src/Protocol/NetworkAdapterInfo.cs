using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MX36App.Protocol;

/// <summary>
/// One IPv4 address of a network interface, or <see cref="All"/> for every adapter at once.
/// </summary>
public class NetworkAdapterInfo
{
    /// <summary>Stands for all adapters; DeviceDiscovery compares against it by reference.</summary>
    public static readonly NetworkAdapterInfo All = new("All adapters", IPAddress.Any, IPAddress.Any);

    public string Name { get; }
    public IPAddress Address { get; }
    public IPAddress Mask { get; }

    public NetworkAdapterInfo(string name, IPAddress address, IPAddress mask)
    {
        Name = name;
        Address = address;
        Mask = mask;
    }

    /// <summary><see cref="All"/> first, then each IPv4 address of every interface that is up and not loopback.</summary>
    public static List<NetworkAdapterInfo> GetAll()
    {
        var list = new List<NetworkAdapterInfo> { All };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                list.Add(new NetworkAdapterInfo(nic.Name, addr.Address, addr.IPv4Mask ?? IPAddress.Broadcast));
            }
        }
        return list;
    }

    public override string ToString() => ReferenceEquals(this, All) ? Name : $"{Name}  {Address}";
}
