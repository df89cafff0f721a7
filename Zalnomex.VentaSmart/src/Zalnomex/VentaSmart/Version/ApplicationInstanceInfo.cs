/*
 * Builds a description of this running instance for a given ERP value: the machine name, the first
 * local IPv4 address, the lower-cased product name and the product version.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zalnomex.VentaSmart.Version;

public record ApplicationInstanceInfo(string Name, string Version, string Hostname, string IP, string ERP)
{
    public static ApplicationInstanceInfo GetForERP(string erp)
    {
        var hostname = Environment.MachineName;
        var strIp = GetLocalIPv4Address();

        var applicationName = ApplicationVersion.GetProductName().ToLower();
        var version = ApplicationVersion.GetProductVersion();

        return new ApplicationInstanceInfo(applicationName, version, hostname, strIp, erp);
    }

    /// <summary>
    /// Returns the first IPv4 unicast address on the first up, non-loopback interface in
    /// enumeration order, so a machine with several adapters reports whichever one the system lists
    /// first.
    /// </summary>
    static string GetLocalIPv4Address()
    {
        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Omit loopback (127.x.x.x) and inactive interfaces.
            if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                networkInterface.OperationalStatus == OperationalStatus.Up)
            {
                var ipProps = networkInterface.GetIPProperties();

                foreach (var addrInfo in ipProps.UnicastAddresses)
                {
                    if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork) // IPv4
                    {
                        return addrInfo.Address.ToString();
                    }
                }
            }
        }
        // Returns an empty string, not null, when no active interface has an IPv4 address.
        return string.Empty;
    }
}
