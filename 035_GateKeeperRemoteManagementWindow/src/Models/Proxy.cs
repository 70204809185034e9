using System.Net;

namespace GateKeeper.RemoteManagement.Windows.Models;

/// <summary>
/// The settings' Proxy section: the hub's REST calls and its SignalR connection go through this
/// proxy when IsProxySet.
/// </summary>
public class Proxy
{
	public bool IsProxySet { get; set; }
	public string? Address { get; set; }
	public string? Domain { get; set; }
	public string? Username { get; set; }
	public string? Password { get; set; }

	/// <summary>
	/// Null when no proxy is set, so the system's default applies.
	/// </summary>
	public IWebProxy? ToWebProxy()
	{
		if (!IsProxySet || string.IsNullOrEmpty(Address))
		{
			return null;
		}

		return new WebProxy(Address)
		{
			Credentials = string.IsNullOrEmpty(Username) ? null : new NetworkCredential(Username, Password, Domain)
		};
	}
}
