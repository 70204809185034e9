using GateKeeper.RemoteManagement.Windows.Extensions;
using GateKeeper.RemoteManagement.Windows.Handlers;
using GateKeeper.RemoteManagement.Windows.Helpers;
using GateKeeper.RemoteManagement.Windows.Models;
using GateKeeper.RemoteManagement.Windows.Services;
using LazyCache;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace GateKeeper.RemoteManagement.Windows;

public class Program
{
	/// <summary>
	/// As a Windows service (not interactive) the service's start and stop drive the host;
	/// otherwise it runs in the console until Ctrl+C. Settings: appsettings.json beside the
	/// program, then appsettings.{environment}.json (for example DOTNET_ENVIRONMENT=Standalone),
	/// the environment and the command line.
	/// </summary>
	public static async Task Main(string[] args)
	{
		Log.Logger = new LoggerConfiguration()
			.WriteTo.Console()
			.WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "remotemanagement-.txt"), rollingInterval: RollingInterval.Day)
			.CreateLogger();

		try
		{
			var builder = CreateHostBuilder(args);
			if (Environment.UserInteractive)
			{
				await builder.RunConsoleAsync();
			}
			else
			{
				await builder.RunAsServiceAsync();
			}
		}
		catch (Exception ex)
		{
			Log.Fatal(ex, "The remote management agent stopped");
		}
		finally
		{
			Log.CloseAndFlush();
		}
	}

	public static IHostBuilder CreateHostBuilder(string[] args)
	{
		return Host.CreateDefaultBuilder(args)
			// A service starts in the system folder; its settings sit beside the program.
			.UseContentRoot(AppContext.BaseDirectory)
			.UseCustomSerilog()
			.ConfigureServices((context, services) =>
			{
				TokenRequest.SigningKey = context.Configuration["Hub:TokenSigningKey"];
				services.AddHttpClient("client").ConfigurePrimaryHttpMessageHandler(provider =>
				{
					var proxy = provider.GetRequiredService<IConnectionProvider>().GetConnectionInfo().Proxy.ToWebProxy();
					return proxy == null ? new HttpClientHandler() : new HttpClientHandler { Proxy = proxy, UseProxy = true };
				});
				services.AddSingleton<IAppCache>(new CachingService());
				services.AddSingleton<IConnectionProvider, ConnectionProvider>();
				services.AddSingleton<IRequestResponseProcessor, RequestResponseProcessor>();
				services.AddSingleton<IHubCommunicatorService, HubCommunicatorService>();
				services.AddHostedService<Worker>();
			});
	}
}
