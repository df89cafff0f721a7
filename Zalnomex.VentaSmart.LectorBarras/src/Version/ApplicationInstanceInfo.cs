using System;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Net.Sockets;

namespace Zalnomex.VentaSmart.Version;

/// <summary>
/// Identifies this running instance (name, version, host, IPv4) for the given ERP.
/// </summary>
public record ApplicationInstanceInfo (string Name, string Version, string Hostname, string IP, string ERP)
{
	public static ApplicationInstanceInfo GetForERP(string erp)
	{
		var hostname = Environment.MachineName;
		var ip = GetLocalIPv4Address();
		var name = ApplicationVersion.GetProductName().ToLower();
		var version = ApplicationVersion.GetProductVersion();

		return new ApplicationInstanceInfo(name, version, hostname, ip, erp);
    }

	// Método para obtener la dirección IPv4 local
	private static string GetLocalIPv4Address()
	{
		// Returns the first IPv4 address of the first non-loopback interface that is up, so with
		// several adapters the result depends on enumeration order.
		foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Up)
			{
				// Iterar sobre las direcciones de la interfaz
				foreach (var address in ni.GetIPProperties().UnicastAddresses)
				{
					// Si la dirección es IPv4, la retornamos
					if (address.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						return address.Address.ToString();
					}
				}
			}
		}

		// An empty string means no interface that is up has an IPv4 address.
		return string.Empty;
	}
}
