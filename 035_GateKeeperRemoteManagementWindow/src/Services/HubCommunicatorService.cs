using GateKeeper.RemoteManagement.Windows.Handlers;
using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeperHub.RPC.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GateKeeper.RemoteManagement.Windows.Services;

/// <summary>
/// The agent's SignalR connection to the hub ({hub}/hub/rpc). It signs in with the JWT from
/// /api/token, reconnects by itself after a drop, and answers each request the hub sends
/// ("RequestReceived") through the RequestResponseProcessor: installs report their progress
/// themselves, every other request is answered with "ClientResponseReceived".
/// </summary>
public class HubCommunicatorService : IHubCommunicatorService
{
	private const string HubPath = "/hub/rpc";
	private readonly IConnectionProvider _connectionProvider;
	private readonly IRequestResponseProcessor _processor;
	private readonly IConfiguration _configuration;
	private readonly ILogger<HubCommunicatorService> _logger;
	private HubConnection? _connection;

	/// <summary>
	/// Raised when the connection ends for good: the automatic reconnects gave up, or it was
	/// stopped.
	/// </summary>
	public event Action? OnConnectionClosed;

	public HubCommunicatorService(IConnectionProvider connectionProvider, IRequestResponseProcessor processor, IConfiguration configuration, ILogger<HubCommunicatorService> logger)
	{
		_connectionProvider = connectionProvider;
		_processor = processor;
		_configuration = configuration;
		_logger = logger;
	}

	/// <summary>
	/// Returns the started connection, the agent's ID and the connection's ID; a failed start
	/// throws.
	/// </summary>
	public async Task<(HubConnection, Guid, string)> StartConnectionAsync()
	{
		var connectionInfo = _connectionProvider.GetConnectionInfo();
		var agentId = connectionInfo.ComputerId;
		var connection = new HubConnectionBuilder()
			.WithUrl(connectionInfo.HubAddress + HubPath, options =>
			{
				// Asked again at each reconnect; a token past its Exp is fetched anew.
				options.AccessTokenProvider = _connectionProvider.GetTokenAsync;
				options.Headers["IpAddress"] = NetworkHelper.GetLocalIpAddress(_configuration["Network:RouteProbeAddress"]);
				options.Proxy = connectionInfo.Proxy.ToWebProxy();
			})
			.WithAutomaticReconnect()
			.Build();

		connection.On<HubRequest>("RequestReceived", request => OnRequestReceived(connection, agentId, request));
		connection.Reconnecting += error =>
		{
			_logger.LogWarning($"Connection to the hub lost, reconnecting. Reason: {error?.Message}");
			return Task.CompletedTask;
		};
		connection.Reconnected += connectionId =>
		{
			_logger.LogInformation($"Reconnected to the hub as {connectionId}");
			return Task.CompletedTask;
		};
		connection.Closed += error =>
		{
			_logger.LogWarning($"Connection to the hub closed. Reason: {error?.Message}");
			OnConnectionClosed?.Invoke();
			return Task.CompletedTask;
		};

		try
		{
			await connection.StartAsync();
		}
		catch (Exception)
		{
			await connection.DisposeAsync();
			throw;
		}

		_connection = connection;
		return (connection, agentId, connection.ConnectionId!);
	}

	public async Task StopConnectionAsync()
	{
		var connection = _connection;
		_connection = null;
		if (connection != null)
		{
			await connection.DisposeAsync();
		}
	}

	private async Task OnRequestReceived(HubConnection connection, Guid agentId, HubRequest request)
	{
		if (request.RequestType is RequestType.InstallApp or RequestType.UninstallApp)
		{
			// An install can take long; the hub follows it through the progress messages.
			_ = Task.Run(() => _processor.ProcessInstallationAsync(request, connection));
			return;
		}

		var response = await _processor.ProcessHubRequestResponseAsync(request);
		await connection.InvokeAsync("ClientResponseReceived", agentId, response);
	}
}
