namespace GateKeeper.RemoteManagement.Windows.Models;

/// <summary>
/// Where and as whom the agent reaches the hub: from the settings when standalone, otherwise
/// from the GateKeeper client's registry.
/// </summary>
public class ConnectionInfo
{
	public string? HubAddress { get; set; }
	public string? ApiKey { get; set; }
	public string? Secret { get; set; }
	public Guid ComputerId { get; set; }
	public string? ClientAppVersion { get; set; }
	public bool IsStandalone { get; set; }
	public Proxy Proxy { get; set; } = new Proxy();
}
