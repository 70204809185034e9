using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

public class NetworkHelper
{
	/// <summary>
	/// routeProbeAddress (the setting Network:RouteProbeAddress) is the address whose route is
	/// looked up; without it, 8.8.8.8.
	/// </summary>
	public static string GetLocalIpAddress(string? routeProbeAddress = null)
	{
		var ipAddress = string.Empty;
		try
		{
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
			{
				// Connecting a UDP socket sends no packet; it only picks the outbound interface,
				// whose address becomes the local endpoint.
				socket.Connect(routeProbeAddress ?? "8.8.8.8", 65530);
				IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
				ipAddress = endPoint.Address.ToString();
			}
		}
		catch (Exception)
		{
		}

		// Empty when no route exists or the socket fails.
		return ipAddress;
	}
}
