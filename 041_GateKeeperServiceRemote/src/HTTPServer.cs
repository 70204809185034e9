/*
 * Hosts the Web API in-process through OWIN self-hosting on a long-running task, and restarts it
 * 30000 ms after a failed run. Start launches StartServer and chains ServerEnded as its
 * continuation. StartServer opens the host, then polls every 100 ms until serverDisposable is
 * cleared. Stop disposes the host and clears both fields, which ends that poll loop and lets a
 * later Start pass its guard.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Threading.Tasks;
using GateKeeper.Native.Windows;
using Microsoft.Owin.Hosting;
using Serilog;

namespace GateKeeper.Service.Remote
{
    internal class HTTPServer
    {
        // The local service's ports, unless the settings name others (to run beside that service on one machine).
        private static readonly int HTTP_PORT = int.Parse(ConfigurationManager.AppSettings["HttpPort"] ?? "12190");
        /// <summary>
        /// If a setting is not numeric, int.Parse throws while the class's statics initialize, and
        /// the error surfaces as TypeInitializationException.
        /// </summary>
        private static readonly int HTTPS_PORT = int.Parse(ConfigurationManager.AppSettings["HttpsPort"] ?? "12199");
        private const int ResetServerMillisecondsDelay = 30000;

        private IDisposable serverDisposable;
        private Task serverTask;
        private Task serverRunTask;

        public HTTPServer()
        {
        }

        public void Start()
        {
            if (serverTask != null)
            {
                return;
            }

            Log.Information("Starting UI server...");
            // We manually restart the thread in the event of an exception via ServerEnded()
            serverRunTask = Task.Factory.StartNew(StartServer, TaskCreationOptions.LongRunning);
            serverTask = serverRunTask.ContinueWith(ServerEnded);
        }

        private void ServerEnded(Task task)
        {
            if (task != serverRunTask)
            {
                return;
            }
            // Stop runs first so serverTask is null again, and the delayed Start below is not
            // turned away by its guard.
            Stop();
            Log.Information("UI server stopped");

            // Only a faulted run, such as WebApp.Start throwing, restarts. A run that ended
            // because Stop cleared serverDisposable completes normally and stays stopped.
            if (task.Status == TaskStatus.Faulted)
            {
                Task.Run(() =>
                {
                    Task.Delay(ResetServerMillisecondsDelay).ContinueWith((result) =>
                    {
                        this.Start();
                    });
                });
            }
        }

        private void StartServer()
        {
            if (serverDisposable != null)
            {
                return;
            }

            var startOptions = new StartOptions();
            startOptions.Urls.Add(System.String.Format("http://+:{0}", HTTP_PORT));
            startOptions.Urls.Add(System.String.Format("https://+:{0}", HTTPS_PORT));
            try
            {
                serverDisposable = WebApp.Start<HTTPServerStartup>(startOptions);
            }
            catch (TargetInvocationException ex)
            {
                Log.Error(ex.InnerException.ToString());
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error starting UI server");
                throw;
            }

            // Keep the thread alive or the server will stop as well
            while (serverDisposable != null)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public void Stop()
        {
            try
            {
                serverDisposable?.Dispose();

                if (serverTask != null)
                {
                    int i = 0;
                    while (i++ < 10)
                    {
                        if (serverTask.IsCanceled || serverTask.IsFaulted || serverTask.IsCompleted)
                        {
                            serverTask?.Dispose();
                            break;
                        }
                    }
                }
            }
            finally
            {
                // The fields are cleared even if Dispose throws, so the server can still be
                // started again.
                serverDisposable = null;
                serverTask = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

    }
}
