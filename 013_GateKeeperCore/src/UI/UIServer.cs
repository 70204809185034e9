using Microsoft.Owin.Hosting;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Core.UI
{
    /// <summary>
    /// Creates and controls the lifetime of the UI server using OWIN.
    /// </summary>
    public class UIServer
    {
        /// <summary>
        /// Port listening range, begin and including
        /// </summary>
        private const int PORT_BEGIN = 12190;

        /// <summary>
        /// Port listening range, end and including
        /// </summary>
        private const int PORT_END = 12200;

        private const int ResetServerMillisecondsDelay = 30 * 1000;     // 30 seconds

        private IDisposable serverDisposable;
        private Task serverTask;
        private int port = PORT_BEGIN;

        /// <summary>
        /// Instantiates an instance of the UI server
        /// </summary>
        public UIServer()
        {
        }

        /// <summary>
        /// Starts the UI server. Must be called to create the server and listen to given port for web requests.
        /// </summary>
        public void Start()
        {
            if (serverTask != null)
            {
                return;
            }
            Log.Information("Starting UI server...");
            // LongRunning because StartServer blocks in a poll loop for the whole life of the
            // server.
            serverTask = Task.Factory.StartNew(StartServer, TaskCreationOptions.LongRunning).ContinueWith(ServerEnded);
        }

        /// <summary>
        /// Called when the server terminates
        /// </summary>
        /// <param name="task">The terminating task</param>
        private void ServerEnded(Task task)
        {
            // serverTask is this continuation, so Stop runs only for the current server, not one
            // replaced after a restart.
            if (serverTask != null && serverTask.Id == Task.CurrentId)
                Stop();
            Log.Information("UI server stopped");

            // Only a faulted run restarts, after 30 seconds; a normal end or a Stop does not.
            if (task.Status == TaskStatus.Faulted)
            {
                Task.Run(() =>
                {
                    Task.Delay(ResetServerMillisecondsDelay).ContinueWith(result => Start());
                });
            }
        }

        /// <summary>
        /// Starts the UI server. If the server already exists, then nothing takes place.
        /// </summary>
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
                    serverDisposable = WebApp.Start<UIServerStartup>("http://localhost:" + port);
                    Log.Information("UI server started on port " + port);
                }
                catch (System.Reflection.TargetInvocationException tie)
                {
                    Log.Error(tie.InnerException.ToString());
                    // If we cannot listen to the port, start over from the port begin if we are at the end.
                    // Otherwise, just increment
                    if (port == PORT_END)
                    {
                        Log.Error("UI server could not be started, restarting from the top");
                        port = PORT_BEGIN;
                    }
                    else
                    {
                        port++;
                        Thread.Sleep(100);      // give the server a moment to die
                        Log.Warning("UI Server port " + port + " in use. Trying next port");
                    }

                    continue;
                }
                catch (Exception e)
                {
                    // Any other error ends the loop with no server. serverDisposable stays null,
                    // so the task completes without faulting and no restart follows.
                    Log.Error(e, "Error starting UI server");
                }
                break;
            }

            // Keeps the task alive until Stop clears serverDisposable.
            while (serverDisposable != null)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stops the server from listening. If the server does not exist, then nothing takes place.
        /// </summary>
        public void Stop()
        {
            try
            {
                serverDisposable?.Dispose();
                if (serverTask != null)
                {
                    int TrysUntilForce = 0;
                    // Checks the task state up to ten times back to back without waiting.
                    while (TrysUntilForce++ < 10)
                    {
                        if (serverTask.IsCanceled || serverTask.IsFaulted || serverTask.IsCompleted)
                        {
                            serverTask?.Dispose();
                            return;
                        }
                    }
                }
            }
            finally
            {
                // Clearing both lets Start create a new task and ends the poll loop in
                // StartServer.
                serverDisposable = null;
                serverTask = null;
            }
        }

        /// <summary>
        /// Disposes of the server and its resources.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
