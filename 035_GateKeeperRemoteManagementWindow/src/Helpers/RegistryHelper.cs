/*
 * Reads the hub connection settings from the 32-bit view of the local machine registry: address,
 * API key, secret and computer id from the Config subkey, and the client version from its parent
 * key.
 */
using Microsoft.Win32;
using GateKeeper.RemoteManagement.Windows.Models;
using ConnectionInfo = GateKeeper.RemoteManagement.Windows.Models.ConnectionInfo;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

public class RegistryHelper
{
	public static ConnectionInfo GetRegistrySettings()
	{
		// Registry32 selects the 32-bit view, so on 64-bit Windows the keys are read through
		// WOW6432Node redirection.
		using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
		var moduleKey = key.OpenSubKey(@"SOFTWARE\QualaTro\GateKeeper Client", writable: true);
		var configKey = key.OpenSubKey(@"SOFTWARE\QualaTro\GateKeeper Client\Config", writable: true);

		// If a key is absent, the null-conditional calls leave every value read from it null.
		var secret = configKey?.GetValue("ServerSecret") as string;
		var serverAddress = configKey?.GetValue("ServerAddress") as string;
		var apiKey = configKey?.GetValue("ApiKey") as string;
		var version = moduleKey?.GetValue("Version") as string;
		var computerId = configKey?.GetValue("ComputerId") as string;
		var tenantId = configKey?.GetValue("TenantId") as string;
		moduleKey?.Close();
		configKey?.Close();

		var registrySettings = new ConnectionInfo();
		// A missing ComputerId becomes Guid.Empty, while a present but malformed value makes
		// Guid.Parse throw.
		var cId = computerId is null ? Guid.Empty : Guid.Parse(computerId);
		registrySettings.HubAddress = serverAddress;
		registrySettings.ApiKey = apiKey;
		registrySettings.ClientAppVersion = version;
		registrySettings.ComputerId = cId;
		registrySettings.Secret = secret;
		return registrySettings;
	}
}
