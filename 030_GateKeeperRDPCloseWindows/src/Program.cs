/*
 * Closes every process named mstsc that the process lookup can see, then locks the workstation.
 * Main lets only one instance per user run, using a named mutex, and sets up a per-user rolling
 * log. If IsRunning finds matching processes, Main calls ExecuteStopCommand. That method runs
 * StopProcess, which asks each process to close its main window and polls until none remain, under
 * a Timeout-based cancellation; if that returns false, it runs KillProcess the same way with a
 * fresh timeout. All methods share the static _application and Timeout fields.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.RDPClose.Windows {

    class Program {

        private static readonly string mutexName = "3dbe34b2-4b01-482e-974a-53cf3d8a20b8";
        /// <summary>
        /// Created unowned; the Local\ prefix scopes the name to the session and the user-name
        /// suffix makes it per user, so a second launch by the same user finds it already held.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(false, "Local\\" + mutexName + "-" + Environment.UserName);

        /// <summary>
        /// Only Name is set; Arguments stays null and nothing here reads it.
        /// </summary>
        private static readonly Application _application = new Application() { Name = "mstsc" };
        /// <summary>
        /// Milliseconds allowed for each of the two phases in ExecuteStopCommand, so up to 5000 ms
        /// for closing and another 5000 ms for killing.
        /// </summary>
        private static int Timeout = 5000;

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool LockWorkStation();

        static void Main(string[] args) {

            // A zero timeout makes this a non-blocking attempt: if another instance holds the
            // mutex, this one returns at once. The mutex is not released explicitly and stays held
            // until the process ends.
            if (!mutex.WaitOne(0, false)) return;

            // The logger minimum is Debug, but the file sink writes only Information and above.
            // 8388608 bytes is 8 MiB per file, after which a new file is started and only 4 are
            // kept.
            Log.Logger = new LoggerConfiguration()
                   .MinimumLevel.Debug()
                   .WriteTo.File(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper\\RDPClose-" + Environment.UserName + ".txt")
                       , Serilog.Events.LogEventLevel.Information
                       , fileSizeLimitBytes: 8388608
                       , rollOnFileSizeLimit: true
                       , retainedFileCountLimit: 4
                   )
                   .CreateLogger();

            Log.Information(String.Format("GateKeeper.RDPClose.Windows Launched. UserName: {0}. ProcessId = {1}",
                Environment.UserName, Process.GetCurrentProcess().Id));

            if (IsRunning(_application)) {
                ExecuteStopCommand();
            }

            // The pause and the lock run whether or not any process was found.
            Thread.Sleep(1000);
            try {
                LockWorkStation();
            } catch (TypeLoadException ex) when (Type.GetType("Mono.Runtime") != null) {
                // Mono has no user32 to lock the workstation: the failure is logged.
                Log.Error("LockWorkStation: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true once a phase sees no mstsc process left; .Result blocks the calling thread
        /// until each phase returns.
        /// </summary>
        private static bool ExecuteStopCommand() {

            bool result = false;
            // The token cancels itself after Timeout ms; StopProcess then throws internally and
            // returns false, which starts the kill phase.
            var ct = new System.Threading.CancellationTokenSource(Timeout);

            result = Task.Run(() => {

                return StopProcess(_application, ct.Token);
            }, ct.Token).Result;

            if (!result) {
                // A fresh source gives KillProcess its own full Timeout, since the first source
                // may already be cancelled.
                ct = new System.Threading.CancellationTokenSource(Timeout);

                result = Task.Run(() => {

                    return KillProcess(_application, ct.Token);
                }, ct.Token).Result;
            }
            return result;
        }

        /// <summary>
        /// Returns true only when a re-check finds no process with the name; cancellation or any
        /// other exception is logged and yields false.
        /// </summary>
        private static bool StopProcess(Application app, CancellationToken ct) {

            Log.Information("Stopping processes for " + app.Name);

            bool running = true;
            int count = 0;
            try {
                do {
                    Process[] processes = Process.GetProcessesByName(app.Name);
                    // count totals matches over all passes, not distinct processes: a process that
                    // survives two passes adds 2.
                    count = count + processes.Length;

                    foreach (Process proc in processes) {
                        // Cancellation is checked only before each process, so a pass that finds
                        // none never observes it.
                        if (ct.IsCancellationRequested) {
                            throw new TaskCanceledException();
                        }
                        try {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Process.CloseMainWindow()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                            // CloseMainWindow only requests a close, as if the user closed the
                            // window, and the process may not comply, so the loop polls again.
                            proc.CloseMainWindow();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Process.CloseMainWindow()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                            // Close releases this Process object's resources; it does not end the
                            // process.
                            proc.Close();
                        } catch (Exception ex) {
                            Log.Error(ex.Message);
                        }
                    }
                    // Let task cool down and loop again.
                    Thread.Sleep(100);

                    // A fresh lookup decides whether to loop; processes that ignore the close
                    // request keep the loop going until the token fires.
                    if (Process.GetProcessesByName(app.Name).Length < 1) {
                        running = false;
                    }
                } while (running);

                Log.Information(String.Format("Closed {0} #{1} processes", app.Name, count));

                return true;
            } catch (TaskCanceledException ex) {
                Log.Error("TaskCanceledException in StopTask for " + app.Name + ": Reason = " + ex.Message);
            } catch (Exception ex) {
                Log.Error("Exception in StopTask for " + app.Name + ": Reason = " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Same polling loop as StopProcess but ends processes with Kill; a failure on one process
        /// is logged and the pass moves on to the next.
        /// </summary>
        private static bool KillProcess(Application app, CancellationToken ct) {

            Log.Information("Killing processes for " + app.Name);

            bool running = true;
            int count = 0;
            try {
                do {
                    Process[] processes = Process.GetProcessesByName(app.Name);
                    count = count + processes.Length;

                    foreach (Process proc in processes) {
                        if (ct.IsCancellationRequested) {
                            throw new TaskCanceledException();
                        }
                        try {
                            proc.Kill();
                        } catch (Exception ex) {
                            Log.Error(ex.Message);
                        }
                    }
                    // Let task cool down and loop again.
                    Thread.Sleep(100);

                    if (Process.GetProcessesByName(app.Name).Length < 1) {
                        running = false;
                    }
                } while (running);

                Log.Information(String.Format("Killed {0} #{1} processes", app.Name, count));

                return true;
            } catch (TaskCanceledException ex) {
                Log.Error("TaskCanceledException in StopTask: Reason = " + ex.Message);
            } catch (Exception ex) {
                Log.Error("Exception in StopTask: Reason = " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reports whether any process named app.Name exists; if the lookup throws, the error is
        /// logged and false is returned.
        /// </summary>
        private static bool IsRunning(Application app) {

            bool isRunning = false;

            Log.Information("Checking processes for " + app.Name);

            try {

                isRunning = Process.GetProcessesByName(app.Name).Length != 0;

            } catch (TaskCanceledException ex) {
                Log.Error("TaskCanceledException in IsRunning: Reason = " + ex.Message);
            } catch (Exception ex) {
                Log.Error("Exception in IsRunning: Reason = " + ex.Message);
            }
            Log.Information(String.Format("Processes running for {0}: {1}", app.Name, isRunning));
            return isRunning;
        }
    }
}
