/*
 * Lists the local IPv4 addresses that can send subnet broadcasts, each with its mask, and works
 * out each one's directed broadcast address. It skips interfaces that are down, loopback or
 * tunnel, and link-local addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PixelShare.Services;

/// <summary>An up, non-loopback IPv4 interface, for directed subnet broadcast.</summary>
internal sealed record LocalInterface(IPAddress Address, IPAddress Mask)
{
    /// <summary>Directed broadcast for this interface (address | ~mask).</summary>
    public IPAddress Broadcast
    {
        get
        {
            var ip = Address.GetAddressBytes();
            var mask = Mask.GetAddressBytes();
            var bytes = new byte[4];
            for (var i = 0; i < 4; i++)
                bytes[i] = (byte)(ip[i] | ~mask[i]);
            return new IPAddress(bytes);
        }
    }

    /// <summary>Enumerate usable interfaces.</summary>
    public static List<LocalInterface> List()
    {
        var result = new List<LocalInterface>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // Tunnel adapters are skipped along with loopback, so a VPN link gets no broadcast
                // target.
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (unicast.IPv4Mask is null) continue;
                    if (IPAddress.IsLoopback(unicast.Address)) continue;
                    var b = unicast.Address.GetAddressBytes();
                    // APIPA
                    if (b[0] == 169 && b[1] == 254) continue;

                    result.Add(new LocalInterface(unicast.Address, unicast.IPv4Mask));
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Some sandboxes deny NetworkInterface access; return what was found.
        }
        return result;
    }
}
