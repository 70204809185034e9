using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeper.RemoteManagement.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GateKeeper.RemoteManagement.Windows;

/// <summary>
/// Keeps the agent connected: once the hub says RPC is available, it connects and waits; when
/// the connection closes for good, it starts over. IsRpcAvailable itself waits out a hub's 429,
/// 503 or 423; a refusal or an error waits RetryDelay here.
/// </summary>
public class Worker : BackgroundService
{
	private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
	private readonly ILogger<Worker> _logger;
	private readonly IConnectionProvider _connectionProvider;
	private readonly IHubCommunicatorService _hubCommunicator;

	public Worker(ILogger<Worker> logger, IConnectionProvider connectionProvider, IHubCommunicatorService hubCommunicator)
	{
		_logger = logger;
		_connectionProvider = connectionProvider;
		_hubCommunicator = hubCommunicator;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			while (!stoppingToken.IsCancellationRequested)
			{
				// A stop does not wait for a back-off to end.
				if (!await _connectionProvider.IsRpcAvailable().WaitAsync(stoppingToken))
				{
					_logger.LogWarning($"Hub RPC is not available; trying again in {RetryDelay.TotalSeconds} s");
					await Task.Delay(RetryDelay, stoppingToken);
					continue;
				}

				var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
				Action onClosed = () => closed.TrySetResult();
				_hubCommunicator.OnConnectionClosed += onClosed;
				try
				{
					var (_, agentId, connectionId) = await _hubCommunicator.StartConnectionAsync();
					_logger.LogInformation($"Connected to the hub as agent {agentId} (connection {connectionId})");
					await closed.Task.WaitAsync(stoppingToken);
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					_logger.LogError($"Could not connect to the hub. Reason: {ex.Message}");
					await Task.Delay(RetryDelay, stoppingToken);
				}
				finally
				{
					_hubCommunicator.OnConnectionClosed -= onClosed;
				}

				// A token about to expire is dropped, so the next connection asks for a new one.
				_connectionProvider.ResetToken();
			}
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
		{
		}
		finally
		{
			await _hubCommunicator.StopConnectionAsync();
		}
	}
}
