/*
 * Stops every process with a fixed name, first by asking each one to close and then by force if
 * they do not exit. ExecuteStopCommand runs StopProcess on the thread pool with a 5-second token
 * and, if that reports failure, runs KillProcess with a fresh 5-second token. Both helpers loop
 * until no process of that name remains, checking the token before each process they act on and
 * reporting false on cancellation or error. IsRunning reports whether any process with the name
 * exists.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    public static class ProcessHelper
    {
        private static readonly string _application = "GateKeeper.Registration.Windows";
        public static bool ExecuteStopCommand()
        {
            try
            {
                bool isKilled = false;
                // The token cancels itself after 5000 ms. The same token is given to Task.Run, so
                // a task that has not started before the timeout is cancelled as well.
                var cts = new CancellationTokenSource(5000);

                Task<bool> killTask = Task.Run(() => StopProcess(_application, cts.Token), cts.Token);

                // Blocks the caller until the stop attempt finishes. StopProcess catches its own
                // timeout and returns false, which leads to the forced kill below.
                isKilled = killTask.Result;

                if (!isKilled)
                {
                    // A new source gives the forced kill its own 5-second budget, because the
                    // first token may already be cancelled.
                    var cts2 = new CancellationTokenSource(5000);

                    Task<bool> killTask2 = Task.Run(() => KillProcess(_application, cts2.Token), cts2.Token);

                    isKilled = killTask2.Result;
                }
                return isKilled;
            }
            catch (Exception)
            {
            }
            // Reached when either wait throws, for example when a task is cancelled before it
            // starts. In that case the result is false and, if the first wait threw, no kill is
            // attempted.
            return false;
        }

        public static bool StopProcess(string app, CancellationToken ct)
        {
            Serilog.Log.Information("Stopping processes for " + app);
            var isProcessRunning = true;
            var numProcessFound = 0;
            try
            {
                do
                {
                    // GetProcessesByName takes the process name without the ".exe" extension.
                    var listProcess = Process.GetProcessesByName(app);

                    // The count adds up every pass, so a process that survives three passes is
                    // counted three times.
                    numProcessFound += listProcess.Length;

                    foreach (var item in listProcess)
                    {
                        // The token is checked only inside this loop. A pass that finds no
                        // processes goes straight to the recheck below.
                        if (ct.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }
                        try
                        {
                            // CloseMainWindow posts a close request to the process's main window,
                            // and Close releases this Process object's handle. The process itself
                            // may keep running, which is why the loop checks again.
                            item.CloseMainWindow();
                            item.Close();
                        }
                        catch (Exception exp)
                        {
                            Serilog.Log.Error(exp.Message);
                        }

                    }

                    // Gives processes 100 ms to exit before the name is looked up again.
                    Thread.Sleep(100);

                    // The loop ends only when no process with the name remains. Until then it
                    // repeats, bounded by the token.
                    if (Process.GetProcessesByName(app).Length < 1)
                    {
                        isProcessRunning = false;
                    }

                } while (isProcessRunning);

                Serilog.Log.Information($"Closed {app} #{numProcessFound} processes");
                return true;
            }
            catch (TaskCanceledException e)
            {
                Serilog.Log.Error("TaskCanceledException in StopTask for " + app + ": Reason = " + e.Message);
            }
            catch (Exception e)
            {
                Serilog.Log.Error("Exception in StopTask for " + app + ": Reason = " + e.Message);

            }
            return false;
        }

        public static bool KillProcess(string app, CancellationToken ct)
        {
            Serilog.Log.Information("Killing processes for " + app);
            var isProcessRunning = true;
            var numProcessFound = 0;
            try
            {
                do
                {
                    var listProcess = Process.GetProcessesByName(app);
                    numProcessFound += listProcess.Length;

                    foreach (var item in listProcess)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }
                        try
                        {
                            // Kill terminates the process immediately. A failure for one process
                            // is logged and the loop moves on to the next.
                            item.Kill();
                        }
                        catch (Exception exp)
                        {
                            Serilog.Log.Error(exp.Message);
                        }

                    }

                    Thread.Sleep(100);

                    if (Process.GetProcessesByName(app).Length < 1)
                    {
                        isProcessRunning = false;
                    }

                } while (isProcessRunning);

                Serilog.Log.Information($"Killed {app} #{numProcessFound} processes");
                return true;
            }
            catch (TaskCanceledException e)
            {
                Serilog.Log.Error("TaskCanceledException in StopTask: Reason = " + e.Message);
            }
            catch (Exception e)
            {
                Serilog.Log.Error("Exception in StopTask: Reason = " + e.Message);

            }
            return false;
        }

        public static bool IsRunning(string app)
        {
            var isRunning = false;
            Serilog.Log.Information("Checking processes for " + app);

            try
            {
                var processList = Process.GetProcessesByName(app);

                // True when at least one process with the name exists. If the lookup throws, the
                // error is logged and the result stays false.
                isRunning = (processList.Length != 0) ? true : false;

            }
            catch (TaskCanceledException e)
            {
                Serilog.Log.Error("TaskCanceledException in IsRunning: Reason = " + e.Message);
            }
            catch (Exception e)
            {
                Serilog.Log.Error("Exception in IsRunning: Reason = " + e.Message);

            }
            Serilog.Log.Information($"Processes running for {app}: {isRunning}");
            return isRunning;
        }
    }
}
