/*
 * Adapts a Serilog logger to ILoggerFactory through one SerilogLoggerProvider. Every CreateLogger
 * call goes to that provider and Dispose disposes it, while providers added later are ignored and
 * only noted in Serilog's SelfLog.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Debugging;
using Serilog.Extensions.Logging;

namespace GateKeeper.RemoteManagement.Windows.Logging;

public class SerilogLoggerFactory : ILoggerFactory
{
	private readonly SerilogLoggerProvider _provider;

	public SerilogLoggerFactory(Serilog.ILogger logger = null, bool dispose = false)
	{
		_provider = new SerilogLoggerProvider(logger, dispose);
	}

	public void Dispose()
	{
		_provider.Dispose();
	}

	public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
	{
		return _provider.CreateLogger(categoryName);
	}

	public void AddProvider(ILoggerProvider provider)
	{
		SelfLog.WriteLine("Ignoring added logger provider {0}", provider);
	}
}
