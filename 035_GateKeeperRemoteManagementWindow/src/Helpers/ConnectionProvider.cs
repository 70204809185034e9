/*
 * Supplies connection settings and a cached hub JWT to the rest of the client. GetConnectionInfo
 * builds settings from configuration when the IsStandalone setting is true, otherwise from the
 * registry, and adds proxy settings either way. GetTokenAsync returns the cached token while it is
 * unexpired; otherwise it posts a signed request built from those settings and caches the result.
 * The token lives in a static field guarded by Locker, so every instance sees the same one, and
 * ResetToken discards it when it is near expiry. IsRpcAvailable probes the hub and backs off on
 * throttling or outage statuses.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using GateKeeper.RemoteManagement.Windows.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using LazyCache;
using Microsoft.AspNetCore.SignalR.Client;
using ConnectionInfo = GateKeeper.RemoteManagement.Windows.Models.ConnectionInfo;
using Token = GateKeeper.RemoteManagement.Windows.Models.Token;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

/// <summary>
/// Shape of the JSON returned by the hub's version endpoint; GetHubVersion reads only
/// ServerVersion.
/// </summary>
public class HubInformation
{
	public string? ServerVersion { get; set; }
}

public sealed class ConnectionProvider : IConnectionProvider
{
	private IConfiguration _configuration;
	private readonly IHttpClientFactory _clientFactory;
	private readonly ILogger<ConnectionProvider> _logger;
	/// <summary>
	/// Static, so the cached token is shared by every ConnectionProvider; it is read and written
	/// only under Locker, through GetJwtDetails, AddJwtDetails and ResetToken.
	/// </summary>
	private static Token? Token;
	private readonly object Locker = new();
	/// <summary>
	/// Source of the random 100 to 699 second back-off used by IsRpcAvailable.
	/// </summary>
	private readonly Random RandSeconds;

	public ConnectionProvider(IConfiguration configuration, IHttpClientFactory clientFactory, ILogger<ConnectionProvider> logger)
	{
		_configuration = configuration;
		_clientFactory = clientFactory;
		_logger = logger;
		RandSeconds = new Random();
	}

	/// <summary>
	/// Keeps a token that expires more than 60 seconds from now and otherwise clears it, so the
	/// next GetTokenAsync fetches a new one; for example a token with Exp = now + 30 is dropped
	/// here, although GetTokenAsync alone would still reuse it.
	/// </summary>
	public void ResetToken()
	{
		var existingToken = GetJwtDetails();
		// Unix time in seconds, the same unit as Token.Exp.
		var now = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		var tokenExpiring = existingToken?.Exp;
		if (existingToken != null && tokenExpiring > now + 60)
		{
			return;
		}
		lock (Locker)
		{
			Token = null;
		}
	}

	/// <summary>
	/// Any failure is logged and rethrown to the caller, for example a missing or malformed
	/// Hub:AgentId that Guid.Parse rejects in standalone mode, or an error from the registry read.
	/// </summary>
	public ConnectionInfo GetConnectionInfo()
	{
		try
		{
			var registrySettings = new ConnectionInfo();
			var (proxyEnabled, proxyAddress, proxyDomain, proxyUsername, proxyPassword) = GetProxyInfo();
			registrySettings.Proxy = new Proxy
			{
				IsProxySet = proxyEnabled,
				Address = proxyAddress,
				Domain = proxyDomain,
				Password = proxyPassword,
				Username = proxyUsername
			};

			if (IsStandalone())
			{
				var baseUrl = _configuration["Hub:BaseUrl"];
				var apiKey = _configuration["Hub:ApiKey"];
				var secret = _configuration["Hub:Secret"];
				var agentId = _configuration["Hub:AgentId"];
				var tenantId = _configuration["Hub:TenantId"];
				// Unlike the registry branch, this branch does not assign ClientAppVersion, so the
				// token request carries whatever ConnectionInfo holds by default.
				registrySettings.ComputerId = Guid.Parse(agentId);
				registrySettings.HubAddress = baseUrl;
				registrySettings.ApiKey = apiKey;
				registrySettings.Secret = secret;
				registrySettings.IsStandalone = true;
			}
			else
			{
				var info = RegistryHelper.GetRegistrySettings();
				registrySettings.HubAddress = info.HubAddress;
				registrySettings.ComputerId = info.ComputerId;
				registrySettings.ApiKey = info.ApiKey;
				registrySettings.ClientAppVersion = info.ClientAppVersion;
				registrySettings.IsStandalone = false;
				registrySettings.Secret = info.Secret;
			}

			return registrySettings;
		}
		catch (Exception e)
		{
			_logger.LogError($"Error reading settings from registry. Reason: {e.Message}");
			throw;
		}
	}

	private (bool proxyEnabled, string proxyAddress, string proxyDomain, string proxyUsername, string proxyPassword)
		GetProxyInfo()
	{
		// A missing or unparseable Proxy:Enabled yields false, since TryParse sets enabled to
		// false on failure.
		var proxyEnabled = bool.TryParse(_configuration["Proxy:Enabled"], out var enabled);
		var proxyAddress = _configuration["Proxy:Address"];
		var proxyDomain = _configuration["Proxy:Domain"];
		var proxyUsername = _configuration["Proxy:Username"];
		var proxyPassword = _configuration["Proxy:Password"];
		return (enabled, proxyAddress, proxyDomain, proxyUsername, proxyPassword);
	}

	/// <summary>
	/// Returns the cached JWT while its Exp is still after now. Otherwise it requests a new token,
	/// caches it only when it carries a non-empty Jwt, and throws if it does not. Errors from
	/// reading settings occur before the try and are not logged here; request errors are logged and
	/// rethrown.
	/// </summary>
	public async Task<string?> GetTokenAsync()
	{
		var tokenDetail = GetJwtDetails();
		var now = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		var expiring = tokenDetail?.Exp;
		if (tokenDetail != null && expiring > now)
		{
			return tokenDetail.Jwt;
		}

		var connectionInfo = GetConnectionInfo();
		try
		{
			var token = await RequestToken(connectionInfo);
			if (token != null && !string.IsNullOrEmpty(token.Jwt))
			{
				AddJwtDetails(token);
				return token.Jwt;
			}

			throw new Exception("Failed to acquire token");
		}
		catch (Exception ex)
		{
			_logger.LogError($"Error requesting token. Message: {ex.Message}");
			throw;
		}
	}

	/// <summary>
	/// Returns true only for 202 Accepted; other success codes, other failures and any exception
	/// give false. On 429, 503 or 423 it first waits a random 100 to 699 seconds, plus retryAfter
	/// from the 429 body, so callers looping on this method are paced by it. Example: a random 250
	/// and a retryAfter of 30.7 give a 280 second wait, because the cast drops the fraction.
	/// </summary>
	public async Task<bool> IsRpcAvailable()
	{
		var ramdomSecond = RandSeconds.Next(100, 700);
		try
		{
			var connectionInfo = GetConnectionInfo();
			var baseUrl = connectionInfo.HubAddress;
			var url = $"{baseUrl}/hub/api/v4/server/rpcavailable";
			var client = _clientFactory.CreateClient("client");
			var request = await client.GetAsync(url);
			if (request.IsSuccessStatusCode)
			{
				return request.StatusCode == HttpStatusCode.Accepted;
			}

			if (request.StatusCode == HttpStatusCode.TooManyRequests)
			{
				var anon = new { retryAfter = 0f, message = "", tokenError = "" };
				var responseContent = await request.Content.ReadAsStringAsync();
				var responseMessage = JsonConvert.DeserializeAnonymousType(responseContent, anon);
				await Task.Delay(TimeSpan.FromSeconds(seconds: ramdomSecond + (int)responseMessage.retryAfter));
			}
			else if (request.StatusCode == HttpStatusCode.ServiceUnavailable)
			{
				_logger.LogWarning("Service Unavailable status");
				await Task.Delay(TimeSpan.FromSeconds(ramdomSecond));
			}
			else if (request.StatusCode == HttpStatusCode.Locked)
			{
				_logger.LogWarning("Hub is locked");
				await Task.Delay(TimeSpan.FromSeconds(ramdomSecond));
			}
		}
		catch (Exception)
		{
		}

		return false;
	}

	/// <summary>
	/// Posts the signed machine description to {HubAddress}/api/token with the ApiKey and RPC
	/// headers and a 10 second timeout. A 200 or 201 yields the token parsed from the body's token
	/// property; 202, 428, 702 and every other status throw with a message naming the case.
	/// </summary>
	private async Task<Token> RequestToken(ConnectionInfo connectionInfo)
	{
		try
		{
			var tokenRequest = new TokenRequest
			{
				Name = Environment.MachineName,
				IpAddress = "",
				MacAddress = SystemHelper.GetMacAddress(),
				Secret = connectionInfo.Secret,
				OperatingSystem = Environment.OSVersion.VersionString,
				ClientVersion = connectionInfo.ClientAppVersion
			};

			// Sign must run after every field is set, because it signs a snapshot of them.
			tokenRequest.Sign();
			var baseUrl = connectionInfo.HubAddress;
			var url = $"{baseUrl}/api/token";
			var client = _clientFactory.CreateClient("client");
			client.Timeout = TimeSpan.FromSeconds(10);
			client.DefaultRequestHeaders.Add("ApiKey", connectionInfo.ApiKey);
			client.DefaultRequestHeaders.Add("RPC", "YES");
			var postableObject = JsonConvert.SerializeObject(tokenRequest);
			var postbody = new StringContent(postableObject, System.Text.Encoding.UTF8, "application/json");
			var request = await client.PostAsync(url, postbody);
			if (request.StatusCode is HttpStatusCode.Created or HttpStatusCode.OK)
			{
				// Template for DeserializeAnonymousType: the body is expected to be an object
				// whose token property holds the Token fields.
				var tokenResponse = new { token = new Token() };
				var responseContent = await request.Content.ReadAsStringAsync();
				var jwtDetails = JsonConvert.DeserializeAnonymousType(responseContent, tokenResponse);
				return jwtDetails.token;
			}

			if (request.StatusCode == HttpStatusCode.Accepted)
			{
				throw new Exception($"Server responded with status code 202.");
			}

			if (request.StatusCode == HttpStatusCode.PreconditionRequired)
			{
				throw new Exception($"Computer not in the Hub. Status code:{request.StatusCode}");
			}

			if (request.StatusCode == (HttpStatusCode)702)
			{
				throw new Exception($"Computer has been deactivated on the Hub.");
			}

			throw new Exception($"Status code returned: {request.StatusCode}");
		}
		catch (TaskCanceledException)
		{
			// HttpClient reports the 10 second timeout as TaskCanceledException, so a timeout is
			// logged separately before being rethrown.
			_logger.LogError("Token timeout.");
			throw;
		}
		catch (Exception ex)
		{
			// This also catches the exceptions thrown above for unexpected statuses, so each one
			// is logged here and again by GetTokenAsync.
			_logger.LogError($"Connection error. Message: {ex.Message}");
			throw;
		}
	}

	private bool IsStandalone()
	{
		// True only when IsStandalone parses as boolean true; an absent or any other value selects
		// the registry.
		var isValidBoolean = bool.TryParse(_configuration["IsStandalone"], out var isStandalone);
		return isValidBoolean && isStandalone;
	}

	private Token? GetJwtDetails()
	{
		lock (Locker)
		{
			return Token;
		}
	}

	private void AddJwtDetails(Token token)
	{
		lock (Locker)
		{
			Token = token;
		}
	}

	/// <summary>
	/// Returns the hub's version from {HubAddress}/hub/api/v4/server/version. It returns null on a
	/// non-200 status, an empty or unparseable ServerVersion, a timeout or any other error, logging
	/// failures instead of throwing.
	/// </summary>
	private async Task<Version> GetHubVersion(ConnectionInfo connectionInfo)
	{
		try
		{
			var baseUrl = connectionInfo.HubAddress;
			var url = $"{baseUrl}/hub/api/v4/server/version";
			var client = _clientFactory.CreateClient("client");
			client.Timeout = TimeSpan.FromSeconds(10);
			var request = await client.GetAsync(url);
			if (request.StatusCode == HttpStatusCode.OK)
			{
				var versionResponse = await request.Content.ReadAsStringAsync();
				var hubInformation = JsonConvert.DeserializeObject<HubInformation>(versionResponse);
				if (hubInformation != null && !string.IsNullOrEmpty(hubInformation.ServerVersion))
				{
					Version.TryParse(hubInformation.ServerVersion, out var version);
					return version;
				}
			}
		}
		catch (TaskCanceledException)
		{
			_logger.LogError("Server version timeout.");
		}
		catch (Exception ex)
		{
			_logger.LogError($"Connection error. Message: {ex.Message}");
		}


		return null;
	}
}
