using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Identity of the machine a command is running on. Each value is read once
/// and cached for the process lifetime.
///
/// <para>The address preference exists because a Dalrofen server is reached
/// over a LAN, so a loopback or a VPN tunnel printed as "the server
/// address" sends the operator somewhere it does not connect.</para>
/// </summary>
public static class MachineInfo
{
    // MARK: - Cached Values

    private static string? _cachedHostname;
    /// <summary>
    /// The cache is not locked; concurrent first reads may each compute a value, and the last write
    /// wins.
    /// </summary>
    private static string? _cachedIp;

    // MARK: - Constants

    /// <summary>The address reserved for the host's own loopback interface.</summary>
    public const string LoopbackAddress = "127.0.0.1";

    /// <summary>
    /// The machine name as reported by DNS, falling back to the
    /// environment's machine name when that lookup fails.
    /// </summary>
    public static string Hostname
    {
        get
        {
            if (_cachedHostname != null) return _cachedHostname;
            try
            {
                _cachedHostname = Dns.GetHostName();
            }
            catch
            {
                // Any failure of the DNS call, not only a lookup miss, falls back to the
                // environment name.
                _cachedHostname = Environment.MachineName;
            }
            return _cachedHostname;
        }
    }

    /// <summary>
    /// The first IPv4 address of an interface that is up. Loopback and tunnel
    /// interfaces are skipped — they can never be the server's route.
    ///
    /// <para>Returns the host's own loopback when no such interface is found.</para>
    /// </summary>
    public static string IpAddress
    {
        get
        {
            if (_cachedIp != null) return _cachedIp;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Down interfaces are skipped because their addresses cannot route to the
                    // server.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    var type = ni.NetworkInterfaceType;
                    if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel)
                        continue;
                    foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 is accepted; an interface with just IPv6 addresses is passed
                        // over entirely.
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        // The first qualifying address wins, so the choice follows the enumeration
                        // order of interfaces and addresses.
                        _cachedIp = addr.Address.ToString();
                        return _cachedIp;
                    }
                }
            }
            catch { }
            // Reached both when nothing qualifies and when enumeration throws; the loopback is
            // then cached for the rest of the process.
            _cachedIp = LoopbackAddress;
            return _cachedIp;
        }
    }

    /// <summary>
    /// The best way to name this machine to an operator: its host name.
    /// </summary>
    public static string BestAddress => Hostname;
}
