/*
 * Models the token request body and signs it: Sign serializes every field except Signature to JSON
 * and stores the result of SignWithRsa in Signature. Token holds the hub's reply, and
 * ConnectionProvider compares its Exp with Unix seconds.
 */
using Newtonsoft.Json;

namespace GateKeeper.RemoteManagement.Windows.Models;

public partial class TokenRequest
{
	public string? Name { get; set; }
	public string? IpAddress { get; set; }
	public string? MacAddress { get; set; }
	public string? OperatingSystem { get; set; }
	public string? ClientVersion { get; set; }
	public string? Secret { get; set; }
	public string? Signature { get; set; }

	public void Sign()
	{
		// The property order here fixes the JSON that gets signed, so reordering the properties
		// changes the signature.
		var packet = new
		{
			Name,
			IpAddress,
			MacAddress,
			Secret,
			OperatingSystem,
			ClientVersion
		};

		var serializedPacket = JsonConvert.SerializeObject(packet);
		Signature = SignWithRsa(serializedPacket);
	}
}

public class Token
{
	public string? Message { get; set; }
	public Guid ComputerId { get; set; }
	public string? Name { get; set; }
	public string? Jwt { get; set; }
	public long Iat { get; set; }
	public long Exp { get; set; }
}
