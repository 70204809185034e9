/*
 * Reads and writes the client's settings under one HKLM Config subkey, always opened through the
 * 32-bit registry view, and turns each raw value into a typed result. Each method opens its own
 * handle and disposes or closes it before returning, so callers need no setup and no shared state
 * is kept between calls. Writers usually create the Config subkey when it is missing. Readers
 * never throw to the caller: they log, mostly through LogHelper, and fall back to a fixed default.
 * Secrets are stored as binary values that are encrypted through CryptoService or written as the
 * caller supplies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GateKeeper.Common;
using GateKeeper.Cryptography;
using Microsoft.Win32;

namespace GateKeeper.Registry
{
	public static class RegistryAccess
	{
		private const string BASE_PATH = @"SOFTWARE\QualaTro\GateKeeper Client";
		/// <summary>
		/// Every method except GetOSVersion opens this subkey through RegistryView.Registry32, so a
		/// 64-bit process reads and writes the same place a 32-bit process would.
		/// </summary>
		private const string CONFIG_PATH = @"SOFTWARE\QualaTro\GateKeeper Client\Config";

		/// <summary>
		/// Returns true only after both SetValue calls succeed; if the second throws, ComputerId
		/// may already be written while false is returned.
		/// </summary>
		public static bool WriteComputerID(Guid computerID, Guid tenantID)
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						// Guid.ToString() writes the hyphenated "D" format, which Guid.TryParse in
						// ReadComputerID and ReadTenantID parses back.
						configKey.SetValue("ComputerId", computerID.ToString());
						configKey.SetValue("TenantId", tenantID.ToString());
						return true;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing computer iD");
			}
			return false;
		}

		/// <summary>
		/// Guid.Empty is the single "not available" result: a missing Config key, a missing or
		/// empty value, an unparseable string or any exception all return it, and only the empty
		/// and unparseable cases log a warning.
		/// </summary>
		public static Guid ReadComputerID()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						if (configKey != null)
						{
							// A value stored as a non-string type makes this cast throw, which the
							// catch logs before Guid.Empty is returned.
							var value = (string)configKey.GetValue("ComputerId");
							if (string.IsNullOrEmpty(value))
							{
								LogHelper.Warn("ComputerID not found in registry, returning empty GUID");
								return Guid.Empty;
							}

							if (!Guid.TryParse(value, out var guid))
							{
								LogHelper.Warn($"ComputerID in registry is not a valid GUID: '{value}', returning empty GUID");
								return Guid.Empty;
							}

							return guid;
						}
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading ComputerID from registry");
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Works like ReadComputerID, reading the TenantId value that WriteComputerID stores
		/// alongside it.
		/// </summary>
		public static Guid ReadTenantID()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						if (configKey != null)
						{
							var value = (string)configKey.GetValue("TenantId");
							if (string.IsNullOrEmpty(value))
							{
								LogHelper.Warn("TenantID not found in registry, returning empty GUID");
								return Guid.Empty;
							}

							if (!Guid.TryParse(value, out var guid))
							{
								LogHelper.Warn($"TenantID in registry is not a valid GUID: '{value}', returning empty GUID");
								return Guid.Empty;
							}

							return guid;
						}
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading TenantID from registry");
			}

			return Guid.Empty;
		}

		/// <summary>
		/// Returns null when the Config key or ProxyAddress is absent, or when building the proxy
		/// throws, for example because new Uri rejects a relative or malformed address.
		/// </summary>
		public static WebProxy PullWebProxy()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						if (configKey != null)
						{
							// These keys need to be added from HKLM
							var proxyAddress = (string)configKey.GetValue("ProxyAddress");
							if (string.IsNullOrEmpty(proxyAddress))
							{
								return null;
							}

							var proxyUsername = (string)configKey.GetValue("ProxyUsername");
							var proxyDomain = (string)configKey.GetValue("ProxyDomain");
							var proxyPassword = (string)configKey.GetValue("ProxyPassword");

							// Addresses that the proxy treats as local go direct instead of
							// through the proxy.
							var proxy = new WebProxy
							{
								BypassProxyOnLocal = true,
								Address = new Uri(proxyAddress)
							};

							// Credentials are attached only when a username is present; the
							// password and domain are passed as read and may be null.
							if (!string.IsNullOrEmpty(proxyUsername))
							{
								proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword, proxyDomain);
							}

							return proxy;
						}
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading WebProxy from registry");
			}

			return null;
		}

		/// <summary>
		/// SetValue with a byte[] and no kind stores a REG_BINARY value, which ReadDBPassword casts
		/// back to byte[].
		/// </summary>
		public static bool WriteDBPassword(byte[] password)
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						configKey.SetValue("DBPassword", password);
						return true;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing DB Password");
				return false;
			}
		}

		/// <summary>
		/// Returns null when the value is absent, when it is not binary (the cast throws and is
		/// caught), or on any other error.
		/// </summary>
		public static byte[] ReadDBPassword()
		{
			byte[] value = null;
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					// Unlike most readers, this opens Config writable and creates it when it is
					// missing.
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						value = (byte[])configKey.GetValue("DBPassword");
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing DB Password");
			}
			return value;
		}

		/// <summary>
		/// Passing false to DeleteValue makes a missing DBPassword a success, so repeated calls
		/// keep returning true.
		/// </summary>
		public static bool DeleteDBPassword()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						configKey.DeleteValue("DBPassword", false);
						return true;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error deleting DB Password");
			}
			return false;
		}
		
		/// <summary>
		/// Returns the decrypted secret, or null when the Config key, the value or its content is
		/// missing, or when reading or decryption throws.
		/// </summary>
		public static string GetServerSecret()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					var configKey = hklm.OpenSubKey(CONFIG_PATH, false);
					if (configKey == null)
					{
						return null;
					}

					var raw = configKey.GetValue("ServerSecret");
					// The key is closed before a possible migration, so WriteServerSecret opens
					// its own writable handle.
					configKey.Close();

					// Binary value – encrypted by CryptoService
					if (raw is byte[] encryptedValue && encryptedValue.Length > 0)
					{
						return CryptoService.Decrypt(encryptedValue);
					}

					// Plain string – value was written without encryption (e.g. via regedit)
					// Encrypt it transparently and migrate it so it is protected going forward.
					if (raw is string plainValue && !string.IsNullOrEmpty(plainValue))
					{
						// The plain value is returned even if the re-encrypting write fails, since
						// WriteServerSecret reports failure only through its return value.
						WriteServerSecret(plainValue);
						return plainValue;
					}

					return null;
				}
			}
			catch (Exception e)
			{
				LogHelper.Error("Error reading secret from registry: " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Encrypts and writes the server secret to the registry.
		/// </summary>
		/// <param name="serverSecret">The raw server secret string.</param>
		/// <returns>True if the write succeeded; otherwise false.</returns>
		public static bool WriteServerSecret(string serverSecret)
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true);

					byte[] encryptedValue = CryptoService.Encrypt(serverSecret);
					// Stored explicitly as REG_BINARY so GetServerSecret takes its byte[]
					// decryption branch on the next read.
					configKey.SetValue("ServerSecret", encryptedValue, RegistryValueKind.Binary);
					configKey.Close();

					LogHelper.Info("Server secret written to registry");
				}
				return true;
			}
			catch (Exception e)
			{
				LogHelper.Error("Error writing server secret to registry: " + e.Message);
				return false;
			}
		}
		
		/// <summary>
		/// Returns "" when the Config key is missing or an error occurs, but null when the key
		/// exists and ApiKey is absent.
		/// </summary>
		public static string GetServerApiKey()
		{
			string value = "";
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						if (configKey != null)
						{
							value = (string)configKey.GetValue("ApiKey");
						}
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading APIKey from registry");
			}
			return value;
		}
		
		/// <summary>
		/// Write server address to registry
		/// </summary>
		/// <param name="address">ip address of the auth server </param>
		/// <param name="port">port the auth server is running on</param>
		public static void WriteServerAddress(string address, string port)
		{
			string fullAddress = address + ":" + port;
			if (!IsValidUrl(fullAddress))
			{
				fullAddress = "https://" + fullAddress;
			}
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					// The key is opened without creating it, so when Config is missing nothing is
					// written and no error is logged.
					var key = hklm.OpenSubKey(CONFIG_PATH, true);
                    key?.SetValue("ServerAddress", fullAddress, RegistryValueKind.String);
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing server address to registry");
			}
		}
		
		/// <summary>
		/// Returns the server address in the registry
		/// </summary>
		/// <returns></returns>
		public static string GetServerAddress()
		{
			// default server address, if not present in the registry
			string serverAddress = "https://localhost:3015";
			// A stored address replaces the default only if it is a non-empty absolute http or
			// https URL; a non-string value makes the cast throw, which is logged and the default
			// is returned.
			try
			{
				string authServerAddress = string.Empty;
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						if (configKey != null)
						{
							authServerAddress = (string)configKey.GetValue("ServerAddress");
							if (!string.IsNullOrEmpty(authServerAddress) && IsValidUrl(authServerAddress))
							{
								serverAddress = authServerAddress;
							}

							return serverAddress;
						}
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading server address from registry");
			}

			return serverAddress;
		}
		/// <summary>
		/// Accepts only absolute URIs whose scheme is http or https.
		/// </summary>
		private static bool IsValidUrl(string url)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out var uriResult) &&
				   (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
		}
		/// <summary>
		/// Yields 1 when the value is missing, empty or "true" in any case, 0 for any other string,
		/// and 1 after any exception, including the cast failing on a non-string value.
		/// </summary>
		public static int NoLockScreen
		{
			get
			{
				try
				{
					string value = string.Empty;
					using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
					{
						using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
						{
							if (configKey != null)
							{
								value = (string)configKey.GetValue("NoLockScreen");
							}
						}
					}
					if (string.IsNullOrEmpty(value) || value.ToLower() == "true")
					{
						return 1;
					}
					return 0;
				}
				catch (Exception e) { LogHelper.Error(e, "Error reading nolockscreen from registry"); }
				return 1;
			}
		}

		/// <summary>
		/// Writes the same CredentialProviderFilter DWORD as WriteCredentialProviderFilter, so
		/// whichever runs last decides the stored value.
		/// </summary>
		public static void HideWindowsLogin(int hide)
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						configKey.SetValue("CredentialProviderFilter", hide, RegistryValueKind.DWord);
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing CredentialProviderFilter to registry");
			}
		}

		/// <summary>
		/// Stores the flag as the RdpFilter DWORD, separate from CredentialProviderFilter.
		/// </summary>
		public static void ApplyWindowsLoginFilterToRemote(int hide)
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						configKey.SetValue("RdpFilter", hide, RegistryValueKind.DWord);
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing ApplyWindowsLoginFilterToRemote to registry");
			}
		}

		/// <summary>
		/// A missing UploadStats value or any string other than "true" (any case) gives false; any
		/// exception, including one from reading the Config key, falls through to true.
		/// </summary>
		public static bool GetStatsUpload()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						var value = (string)configKey.GetValue("UploadStats");
						return value != null && value.ToLower() == "true";
					}
				}
			}
			catch (Exception) { }
			return true;
		}

		/// <summary>
		/// Reads the version key through Registry.LocalMachine directly rather than the 32-bit view
		/// used elsewhere, and falls back to Environment.OSVersion when no ProductName is found or
		/// reading throws.
		/// </summary>
		public static string GetOSVersion()
		{
			try
			{
				using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
				{
					if (key != null)
					{
						var productName = key.GetValue("ProductName")?.ToString();
						var displayVersion = key.GetValue("DisplayVersion")?.ToString();
						var releaseId = key.GetValue("ReleaseId")?.ToString();
						// An absent or non-numeric build number leaves buildNumber at 0, which
						// skips the renaming and prints "(Build 0)".
						int.TryParse(key.GetValue("CurrentBuildNumber")?.ToString(), out int buildNumber);

						// Registry still reports Windows 10 branding on Windows 11 due to compatibility shims
						if (!string.IsNullOrEmpty(productName) &&
							productName.Contains("Windows 10") && buildNumber >= 22000)
						{
							// Example: ProductName "Windows 10 Pro", CurrentBuildNumber "22000"
							// and no DisplayVersion or ReleaseId give "Windows 11 Pro (Build
							// 22000)".
							productName = productName.Replace("Windows 10", "Windows 11");
						}

						// DisplayVersion is preferred over ReleaseId; with neither, only the
						// product name and build are returned.
						if (!string.IsNullOrEmpty(productName))
						{
							if (!string.IsNullOrEmpty(displayVersion))
								return $"{productName} {displayVersion} (Build {buildNumber})";
							if (!string.IsNullOrEmpty(releaseId))
								return $"{productName} {releaseId} (Build {buildNumber})";
							return $"{productName} (Build {buildNumber})";
						}
					}
				}
			}
			catch (Exception) { }
			return Environment.OSVersion.ToString();
		}

		/// <summary>
		/// Writes the credential provider filter to the registry.
		/// </summary>
		public static void WriteCredentialProviderFilter(int filter)
		{
			// Stores the filter as a DWORD, creating Config when it is missing.
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						configKey.SetValue("CredentialProviderFilter", filter, RegistryValueKind.DWord);
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing CredentialProviderFilter to registry");
			}
		}
		
		/// <summary>
		/// Only two stored forms turn the policy off: the string "false" in any case, or a DWORD 0;
		/// everything else, including the string "0", an absent key or value, and errors, yields
		/// true.
		/// </summary>
		public static bool PipeTrustPolicy()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						// key does not exist, default is true
						if (configKey == null)
						{
							return true;
						}

						var value = configKey.GetValue("PipeTrustPolicy");
						// value does not exist, return true default
						if (value == null)
						{
							return true;
						}

						// registry was string false
						if (value is string strVal &&
							strVal.Equals("false", StringComparison.OrdinalIgnoreCase))
						{
							return false;
						}

						// registry was int 0
						if (value is int intVal && intVal == 0)
						{
							// A REG_DWORD value is returned by GetValue as an int, which is what
							// this branch matches.
							return false;
						}
					}
				}
			}
			catch
			{
				return true; //default return value
			}
			return true;
		}


		/// <summary>
		/// A missing Config key, a missing or non-string value, or an error all give true.
		/// </summary>
		public static bool IsBLEEnabled
		{
			get
			{
				try
				{
					using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
					{
						using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
						{
							var value = configKey?.GetValue("Bluetooth") as string;

							// treat value is null, or empty as true 
							if (string.IsNullOrWhiteSpace(value))
							{
								return true; //default
							}

							// Example: " Off " trims and lowercases to "off" and disables;
							// "disabled" matches none of the four words and stays enabled.
							var v = value.Trim().ToLowerInvariant();
							if (v == "false" || v == "0" || v == "off" || v == "no")
							{
								return false;
							}

							// true value for all else
							return true;
						}
					}
				}
				catch (Exception)
				{
					// in case of doubt say true
					return true;
				}
			}
		}

		/// <summary>
		/// Stores the key bytes as REG_BINARY in CLKey, which ReadCacheLogonKey casts back.
		/// </summary>
		public static bool WriteCacheLogonKey(byte[] password)
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						configKey.SetValue("CLKey", password);
						return true;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing DB CLKey");
				return false;
			}
		}

		/// <summary>
		/// Like ReadDBPassword, it creates Config when absent and returns null for a missing or
		/// non-binary value.
		/// </summary>
		public static byte[] ReadCacheLogonKey()
		{
			byte[] value = null;
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, true) ?? hklm.CreateSubKey(CONFIG_PATH, true))
					{
						value = (byte[])configKey.GetValue("CLKey");
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error writing CLKey");
			}
			return value;
		}

		/// <summary>
		/// Applies the same parsing rules as IsBLEEnabled to the separate WinBluetooth value.
		/// </summary>
		public static bool WinBluetoothEnabled
		{
			get
			{
				try
				{
					using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
					{
						using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
						{
							var value = configKey?.GetValue("WinBluetooth") as string;

							// treat value is null, or empty as true 
							if (string.IsNullOrWhiteSpace(value))
							{
								return true; //default
							}

							var v = value.Trim().ToLowerInvariant();
							if (v == "false" || v == "0" || v == "off" || v == "no")
							{
								return false;
							}

							// true value for all else
							return true;
						}
					}
				}
				catch (Exception)
				{
					// in case of doubt say true
					return true;
				}
			}
		}

		/// <summary>
		/// Always returns a list, never null: an empty one when the key or value is missing, the
		/// value is not a multi-string, or reading fails.
		/// </summary>
		public static List<string> GetExcludedReaderNamesFromRegistry()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
				{
					if (configKey == null)
					{
						LogHelper.Warn("NFCController::GetExcludedReaderNamesFromRegistry - Config registry key not found");
						return new List<string>();
					}

					var value = configKey.GetValue("ExcludeNFCReaders") as string[];

					if (value == null)
						return new List<string>();

					// Entries are trimmed and blank ones dropped, while duplicates and their order
					// are kept.
					return value
						.Select(s => s.Trim())
						.Where(s => !string.IsNullOrEmpty(s))
						.ToList();
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading ExcludeNFCReaders from registry");
				return new List<string>();
			}
		}
		/// <summary>
		/// Reads the trusted authentication hosts from the registry.
		/// </summary>
		/// <returns>Configured hosts, or NULL when none are configured or the registry cannot be read.</returns>
		public static string[] ReadTrustedAuthHosts()
		{
			// Returns the REG_MULTI_SZ entries exactly as stored, without trimming; a missing key,
			// a non-multi-string value or an empty list gives null.
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
				{
					var hosts = configKey?.GetValue("PipeTrustAuthHosts") as string[];
					if (hosts != null && hosts.Length > 0)
					{
						return hosts;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading PipeTrustAuthHosts");
			}

			return null;
		}
		
		public static string GetTokenSigningKey()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				{
					using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
					{
						// A missing Config key or a value that is not binary passes null into
						// CryptoService.DecryptMachine, and any exception from it is logged and
						// turned into null.
						var encryptedValue = configKey?.GetValue("TokenSigningKey") as byte[];

						return CryptoService.DecryptMachine(encryptedValue);
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error("GetTokenSigningKey: " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Only a string value equal to "true" in any case enables listening; a DWORD value,
		/// absence or an error gives false.
		/// </summary>
		public static bool IsRemoteListenEnabled()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
				{
					var value = configKey?.GetValue("RemoteListenEnabled") as string;
					return value != null && value.ToLower() == "true";
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading RemoteListenEnabled from registry");
				return false;
			}
		}

		// Reads the list of hosts allowed to connect to the remote pipe from RemoteAllowedHosts (REG_MULTI_SZ).
		// Returns null if the value is absent or holds no hosts.
		public static HashSet<string> GetRemoteAllowedHosts()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
				{
					var hosts = configKey?.GetValue("RemoteAllowedHosts") as string[];
					if (hosts == null || hosts.Length == 0)
					{
						return null;
					}

					// Hosts are compared ignoring case, so "HostA" and "hosta" collapse into one
					// entry; null or blank entries are skipped, and a list holding only those also
					// returns null.
					var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (var h in hosts)
					{
						var trimmed = h?.Trim();
						if (!string.IsNullOrEmpty(trimmed))
						{
							set.Add(trimmed);
						}
					}

					return set.Count > 0 ? set : null;
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading RemoteAllowedHosts from registry");
				return null;
			}
		}

		// Reads the accepted remote pipe protocol version from RemoteProtocolVersion. Returns 1 when absent or unparseable.
		public static int GetRemoteProtocolVersion()
		{
			try
			{
				using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (var configKey = hklm.OpenSubKey(CONFIG_PATH, false))
				{
					// Only a string value is parsed, so a DWORD value falls back to 1; any
					// parseable integer, including 0 or a negative number, is returned unchanged,
					// for example "2" gives 2.
					if (int.TryParse(configKey?.GetValue("RemoteProtocolVersion") as string, out var version))
					{
						return version;
					}
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "Error reading RemoteProtocolVersion from registry");
			}

			return 1;
		}

	}
}
