/*
 * Hosts the OWIN Web API configured by APIServerStartup on a long-running task, binding the first
 * free port from 12190 to 12200. Start runs StartServer on its own thread and chains ServerEnded
 * onto it. StartServer then blocks for as long as serverDisposable is set, so Stop, which disposes
 * that handle and clears it, is what ends the task. If the task ends in a faulted state,
 * ServerEnded waits 30 seconds and calls Start again. The three fields are shared between the
 * calling thread and the server task.
 */
using Serilog;
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Hosting;
using System.Threading;
using System.Reflection;
using Owin;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Net.Http;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Cors;
using GateKeeper.Common;
using GateKeeper.DRAROTIX;


namespace GateKeeper.Service.Remote.API
{
    internal class APIServer
    {
        /// <summary>
        /// The port range is inclusive, giving 11 ports from 12190 to 12200.
        /// </summary>
        private const int PORT_BEGIN = 12190;
        private const int PORT_END = 12200;
        private System.IDisposable serverDisposable;
        private Task serverTask;
        private Task serverRunTask;
        /// <summary>
        /// The port being tried or already bound. It is reset to PORT_BEGIN each time StartServer
        /// runs.
        /// </summary>
        private int port = PORT_BEGIN;

        public APIServer()
        {
        }

        public void Start()
        {
            // A second Start while a server task exists does nothing. Stop clears serverTask so
            // that Start can run again.
            if (serverTask != null)
            {
                return;
            }
            Serilog.Log.Information("Starting UI server...");
            // LongRunning gives StartServer a dedicated thread, because it sleeps in a loop for
            // the whole life of the server.
            serverRunTask = Task.Factory.StartNew(this.StartServer, TaskCreationOptions.LongRunning);
            // serverTask holds the continuation, while ServerEnded receives the finished
            // serverRunTask.
            serverTask = serverRunTask.ContinueWith(this.ServerEnded);
        }

        private const int ResetServerMillisecondsDelay = 30000;
        private void ServerEnded(Task task)
        {
            // Ignores a continuation left over from an earlier run whose serverRunTask has since
            // been replaced by a newer Start.
            if (task != this.serverRunTask)
            {
                return;
            }
            this.Stop();
            Serilog.Log.Information("UI server stopped");

            // Only a faulted run is restarted. A run that ended normally, for example after Stop,
            // stays down.
            if (task.Status != TaskStatus.Faulted)
            {
                return;
            }

            // Delay before attempting to restart the server.
            Task.Run(() =>
            {
                Task.Delay(ResetServerMillisecondsDelay).ContinueWith(result => this.Start());
            });
        }

        private void StartServer()
        {
            if (serverDisposable != null)
            {
                return;
            }
            port = PORT_BEGIN;
            while (true)
            {
                try
                {
                    this.serverDisposable = WebApp.Start<APIServerStartup>($"http://+:" + port);

                    Serilog.Log.Information($"UI server started on port " + port);
                    break;
                }
                catch (System.Reflection.TargetInvocationException tie)
                {
                    Serilog.Log.Error(tie.InnerException.ToString());
                    // After a failure on 12200 the scan wraps back to 12190. The loop has no other
                    // exit, so it retries until a port binds or a different exception type is
                    // thrown.
                    if (port == PORT_END)
                    {
                        Serilog.Log.Error("UI server could not be started, restarting from the top");
                        port = PORT_BEGIN;
                    }
                    else
                    {
                        port += 1;
                        System.Threading.Thread.Sleep(100);
                        Serilog.Log.Warning("UI Server port " + port + " in use. Trying next port");
                    }
                }

                catch (Exception e)
                {
                    // Any other exception ends the attempts. serverDisposable stays null, so the
                    // wait below returns at once and the task completes without a fault.
                    Serilog.Log.Error(e, "Error starting UI server");
                    break;
                }
            }
            // Keeps the task alive while the server runs. Stop setting serverDisposable to null
            // ends both this loop and the task.
            while (serverDisposable != null)
            {
                Thread.Sleep(100);
            }
        }

        public void Stop()
        {
            try
            {
                this.serverDisposable?.Dispose();
                if (this.serverTask != null)
                {
                    int tries = 0;

                    // Checks up to 10 times whether the continuation has finished and disposes it
                    // if so. The fields are cleared in finally either way.
                    while (tries++ < 10)
                    {
                        if (this.serverTask.IsCanceled || this.serverTask.IsFaulted || this.serverTask.IsCompleted)
                        {
                            this.serverTask?.Dispose();
                            break;
                        }
                    }
                }
            }
            finally
            {
                this.serverDisposable = null;
                this.serverTask = null;
            }
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
