using GateKeeper.Cryptography;
using Microsoft.Win32;

namespace GateKeeper.RemoteManagement.Windows.Models;

/// <summary>
/// The signing half of TokenRequest: it signs as the service's TokenSignature (013) does, with
/// GateKeeper.Cryptography's TokenSigning and the same key.
/// </summary>
public partial class TokenRequest
{
	/// <summary>
	/// The RSA key pair (XML) that the settings give as Hub:TokenSigningKey; Program sets it. When
	/// it is empty the key is the GateKeeper client's registry value TokenSigningKey, as the service
	/// reads it (Windows only: elsewhere there is no registry, so standalone runs here set it).
	/// </summary>
	public static string? SigningKey { get; set; }

	/// <summary>
	/// Throws when no key can be had or it is not an RSA key; RequestToken logs that and fails.
	/// </summary>
	private static string SignWithRsa(string data)
	{
		var key = string.IsNullOrEmpty(SigningKey) ? ReadRegistrySigningKey() : SigningKey;
		if (string.IsNullOrEmpty(key))
		{
			throw new InvalidOperationException("No token signing key");
		}

		return TokenSigning.Sign(key, data);
	}

	private static string? ReadRegistrySigningKey()
	{
		using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
		using var configKey = key.OpenSubKey(@"SOFTWARE\QualaTro\GateKeeper Client\Config", writable: false);
		var encryptedValue = configKey?.GetValue("TokenSigningKey") as byte[];
		return encryptedValue is null ? null : CryptoService.DecryptMachine(encryptedValue);
	}
}
