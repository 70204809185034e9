using GateKeeper.Common;
using Microsoft.Owin.Hosting;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Core.WebServer
{
    /// <summary>
    /// Hosts the Web API over OWIN on HTTP 12190 and HTTPS 12199, bound to all host names through
    /// "+". After a startup fault it schedules its own restart.
    /// </summary>
    public class HTTPServer : IDisposable
    {
        private const int HTTP_PORT = 12190;
        private const int HTTPS_PORT = 12199;
        /// <summary>
        /// Wait before an automatic restart: 30000 ms, i.e. 30 s.
        /// </summary>
        private const int ResetServerMillisecondsDelay = 30000;

        // OWIN disposable
        private IDisposable serverDisposable;

        // Task running owin host
        private Task serverTask;

        // single cancellation source
        private CancellationTokenSource cancellationTokenSource;

        // track whether we are in the middle of an intentional stop
        private volatile bool isStopping = false;

        public HTTPServer()
        {
            // Created here so that Stop and Dispose always have a source, even if Start never ran.
            // Start replaces it for each run.
            cancellationTokenSource = new CancellationTokenSource();

            // Observe unobserved task exceptions so nothing escapes silently.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogHelper.Warn("Unobserved task exception observed and suppressed. " + e.Exception.Message);
                // The handler is process-wide and is added once per instance, so it also silences
                // faults from tasks outside this server.
                e.SetObserved();
            };
        }

        public void Start()
        {
            // The restart continuation calls Start while holding this same lock. That works
            // because Monitor locks are reentrant.
            lock (this)
            {
                // return if server is already started
                if (serverTask != null && !serverTask.IsCompleted)
                {
                    return;
                }

                // serverTask holds the ContinueWith task, not the server task. With OnlyOnFaulted
                // it stays pending while the server runs and runs ServerEnded on a fault.
                // Otherwise it ends Canceled, which is why Stop expects a TaskCanceledException.
                LogHelper.Info("Starting web server...");

                // create new cancellation token for this run
                cancellationTokenSource = new CancellationTokenSource();
                // Cleared so that a fault in this run counts as a crash and triggers a restart.
                isStopping = false;

                // Start a dedicated Task that runs the blocking StartServer so we can observe and dispose properly.
                serverTask = Task.Factory.StartNew(
                    () =>
                    {
                        try
                        {
                            StartServer(cancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            LogHelper.Info("StartServer canceled normally.");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error(ex, "Unhandled exception in StartServer.");
                            // Rethrowing faults the task, which is what makes ServerEnded run. A
                            // cancellation caught above completes normally, and no restart
                            // follows.
                            throw;
                        }
                    },
                    cancellationTokenSource.Token,
                    TaskCreationOptions.LongRunning,
                    System.Threading.Tasks.TaskScheduler.Default
                ).ContinueWith(ServerEnded, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        // Called when the server task faults (unexpected crash)
        private void ServerEnded(Task task)
        {
            // Ignore faults caused by intentional stop or cancellation
            if (isStopping)
            {
                LogHelper.Info("Ignoring ServerEnded — stop in progress.");
                return;
            }

            // Only startup failures reach here. Once the host is up, StartServer waits on the
            // token and returns normally.
            LogHelper.Warn("Web server stopped unexpectedly, attempting restart...");

            // ensure resources are cleaned up
            Stop();

            // The check inside the lock skips the restart if the server was started again during
            // the 30 s.
            Task.Delay(ResetServerMillisecondsDelay).ContinueWith(_ =>
            {
                lock (this)
                {
                    // attempt restart only if not already running
                    if (serverTask == null || serverTask.IsCompleted)
                    {
                        // Start clears isStopping, which the Stop call above left true.
                        Start();
                    }
                }
            });
        }

        private void StartServer(CancellationToken token)
        {
            // A host still present makes this return at once, without binding again.
            if (serverDisposable != null) return;

            try
            {
                // Apply low-level TLS settings before the HttpListener is created.
                ApplyTlsSettings();

                var options = new StartOptions();
                options.Urls.Add(string.Format("http://+:{0}", HTTP_PORT));
                options.Urls.Add(string.Format("https://+:{0}", HTTPS_PORT));

                // WebApp.Start runs HTTPServerStartup.Configuration and then begins listening.
                // Failure to bind a URL surfaces as HttpListenerException.
                serverDisposable = WebApp.Start<HTTPServerStartup>(options);
                LogHelper.Info("Web server started.");
            }
            catch (ObjectDisposedException ode)
            {
                // Expected if listener disposed during startup/stop races — treat as non-fatal
                LogHelper.Warn("Listener disposed during startup/stop sequence. " + ode.Message);
                // Returning instead of rethrowing leaves the task unfaulted, so no restart is
                // scheduled.
                return;
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                // Reflection wraps exceptions thrown inside the startup class, and the inner
                // exception holds the actual cause.
                LogHelper.Error(tie.InnerException?.ToString());
                throw;
            }
            catch (HttpListenerException hle)
            {
                LogHelper.Error(hle, $"HttpListenerException starting server: ErrorCode={hle.ErrorCode}");
                throw;
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "Error starting Web server");
                throw;
            }

            // The thread parks here until Stop cancels the token. This wait is what keeps the task
            // alive while the host serves requests.
            try
            {
                // Block until cancellation requested
                token.WaitHandle.WaitOne();
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("Web Server stopping...");
            }
            finally
            {
                // dispose OWIN host here if still present
                try
                {
                    // Stop normally disposes the host first, so here it is usually already null.
                    serverDisposable?.Dispose();
                }
                catch
                {
                    // ignore
                }
                serverDisposable = null;
            }
        }

        public void Stop()
        {
            lock (this)
            {
                // Set before anything else so that a fault seen during shutdown schedules no
                // restart. It stays true until the next Start.
                isStopping = true;
                if (serverDisposable == null && serverTask == null)
                {
                    LogHelper.Warn("Web Server is already stopped.");
                    return;
                }

                LogHelper.Info("Stopping Web server...");

                try
                {
                    // Cancel releases the WaitOne in StartServer so the task can finish.
                    cancellationTokenSource.Cancel();
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "Error cancelling Web server");
                }

                try
                {
                    // Dispose the OWIN host explicitly first
                    serverDisposable?.Dispose();
                    serverDisposable = null;
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "Error disposing Web server");
                }

                // Waits at most 2000 ms (2 s). A task still running after that is abandoned, and
                // the reference is dropped anyway.
                try
                {
                    // Wait with a short timeout to allow the background task to exit.
                    // Use a try/catch to swallow expected cancellation-related faults.
                    if (!serverTask.Wait(2000))
                    {
                        LogHelper.Warn("Web server task did not complete within timeout.");
                    }
                }
                catch (AggregateException ag)
                {
                    // Suppress TaskCanceledException which is expected on shutdown.
                    foreach (var ex in ag.InnerExceptions)
                    {
                        if (ex is TaskCanceledException)
                        {
                            LogHelper.Info("Web server task was canceled as expected.");
                            // Returning here skips the final "stopped" log, but the finally block
                            // still clears serverTask.
                            return;
                        }
                    }
                    LogHelper.Error(ag, "Unexpected error waiting for Web server task to complete.");
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "Unexpected error waiting for Web server task to complete.");
                }
                finally
                {
                    // Cleared in every case so that a later Start sees no running server.
                    serverTask = null;
                }

                LogHelper.Info("Web server stopped.");
            }
        }

        public void Dispose()
        {
            Stop();
            // Stop must run first because it cancels the source disposed here.
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Applies low-level TLS settings before the OWIN HttpListener host is created.
        /// </summary>
        private void ApplyTlsSettings()
        {
            // Disable TLS renegotiation at the .NET runtime level.
            AppContext.SetSwitch("System.Net.DisableTlsRenegotiation", true);

            // Disable HTTP/2 for the OWIN HttpListener host.
            AppDomain.CurrentDomain.SetData("Microsoft.Owin.Host.HttpListener.OwinHttpListener.DisableHttp2", true);

            // Lock security protocol to TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Don't send "Expect: 100-continue" headers.
            ServicePointManager.Expect100Continue = false;

            // Disable Nagle’s algorithm for faster, smaller, non-continuous packet transmission.
            ServicePointManager.UseNagleAlgorithm = false;

            // These settings are process-wide. ServicePointManager and AppContext switches affect
            // every connection in the process, not only this host.
            LogHelper.Info("TLS settings applied. " +
                "DisableTlsRenegotiation=true, DisableHttp2=true, " +
                $"SecurityProtocol={ServicePointManager.SecurityProtocol}");
        }
    }
}
