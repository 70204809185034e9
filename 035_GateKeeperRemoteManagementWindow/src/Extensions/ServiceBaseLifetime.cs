using System.ServiceProcess;
using Microsoft.Extensions.Hosting;

namespace GateKeeper.RemoteManagement.Windows.Extensions;

/// <summary>
/// Runs the host as a Windows service: the host starts once the Service Control Manager has
/// started the service, and stopping either one stops the other.
/// </summary>
public class ServiceBaseLifetime : ServiceBase, IHostLifetime
{
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IHostApplicationLifetime _applicationLifetime;

    public ServiceBaseLifetime(IHostApplicationLifetime applicationLifetime)
    {
        _applicationLifetime = applicationLifetime;
    }

    public Task WaitForStartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.Register(() => _started.TrySetCanceled());
        _applicationLifetime.ApplicationStopping.Register(Stop);

        // ServiceBase.Run blocks until the service stops, so it gets its own thread.
        new Thread(() =>
        {
            try
            {
                Run(this);
                _started.TrySetException(new InvalidOperationException("The service stopped before it started."));
            }
            catch (Exception ex)
            {
                _started.TrySetException(ex);
            }
        }) { IsBackground = true }.Start();

        return _started.Task;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Stop();
        return Task.CompletedTask;
    }

    protected override void OnStart(string[] args)
    {
        _started.TrySetResult();
        base.OnStart(args);
    }

    protected override void OnStop()
    {
        _applicationLifetime.StopApplication();
        base.OnStop();
    }
}
