/*
 * Starts and stops a set of Windows programs identified by process name, and replaces browser
 * cookie stores with empty files. Starting launches each auto-launch app that is not already
 * running. Stopping first asks an app's windows to close in a polling loop and, if that fails,
 * falls back to a forced kill loop. Each attempt runs on a worker task with its own timeout token.
 * Cookie clearing maps app names to Chrome, Edge or Firefox and recreates their cookie files
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.AppManagement.Windows
{
    public static class AppManagement
    {
        /// <summary>
        /// Milliseconds before a stop or kill attempt's token cancels; each attempt gets its own
        /// budget, so one app can take about ten seconds.
        /// </summary>
        static readonly int Timeout = 5000;

        #region public methods

        /// <summary>
        /// Skips apps already running, so repeated calls do not start duplicate instances; Name
        /// serves both as the process name checked and as the file launched, e.g. "notepad".
        /// </summary>
        public static void ExecuteStartCommand(List<Application> apps)
        {
            foreach (var app in apps)
            {
                if (!IsRunning(app.Name) && app.AutoLaunch)
                {
                    StartProcess(app.Name, app.Arguments);
                }
            }
        }

        /// <summary>
        /// Returns the outcome for the last app only, and false for an empty list. A true result
        /// from the graceful stop skips the kill step for that app; otherwise the kill step's
        /// result is kept. Result blocks the caller until the worker task finishes.
        /// </summary>
        public static bool ExecuteStopCommand(List<string> apps)
        {
            bool stillRunning = false;
            foreach (var app in apps)
            {
                using (var ct = new CancellationTokenSource(Timeout))
                {
                    stillRunning = Task.Run(() => StopProcess(app, ct.Token), ct.Token).Result;
                    if (stillRunning) continue;
                }

                using (var ct = new CancellationTokenSource(Timeout))
                {
                    stillRunning = Task.Run(() => KillProcess(app, ct.Token), ct.Token).Result;
                }
            }
            return stillRunning;
        }

        /// <summary>
        /// Matches case-insensitively by substring, so "msedge" selects Edge; Chrome is tested
        /// first, and a name repeated in the list clears the same store again.
        /// </summary>
        public static void ClearAllCookies(List<string> apps)
        {
            foreach (var app in apps)
            {
                if (app.ToLower().Contains("chrome"))
                {
                    ClearChromeCookies();
                }
                else if (app.ToLower().Contains("edge"))
                {
                    ClearEdgeCookies();
                }
                else if (app.ToLower().Contains("firefox"))
                {
                    ClearFirefoxCookies();
                }
            }
        }

        #endregion public methods
        #region helper methods
        /// <summary>
        /// Returns true once the process is launched and false on any exception, such as a file
        /// that cannot be found.
        /// </summary>
        static bool StartProcess(string app, string args = "")
        {
            try
            {
                var process = new Process()
                {
                    StartInfo = new ProcessStartInfo { FileName = app, Arguments = args }
                };
                process.Start();
                return true;
            }
            catch (Exception)
            {
                // process doesn´t start for some reason
            }
            return false;
        }

        /// <summary>
        /// Polls until no process with the name remains. Each round asks every match to close its
        /// main window, releases the Process handle, waits 100 ms and counts again. Returns true
        /// when none remain, and false when cancellation is seen or another error occurs.
        /// </summary>
        static bool StopProcess(string app, CancellationToken ct)
        {
            bool found = true;
            int numTasks = 0;
            try
            {
                do
                {
                    var processes = Process.GetProcessesByName(app);
                    numTasks += processes.Length;
                    foreach (var process in processes)
                    {
                        if (ct.IsCancellationRequested) throw new TaskCanceledException();
                        try
                        {
                            process.CloseMainWindow();
                            process.Close();
                        }
                        catch (Exception)
                        {
                            // CloseMainWindow throws an exception if the process
                            // is already closed
                            // Close gets called to clean up all process ressources
                        }
                    }
                    // Gives the processes time to exit before the recount; without this pause the
                    // loop would keep re-sending close requests.
                    Thread.Sleep(100);
                    if (Process.GetProcessesByName(app).Length < 1) found = false;
                } while (found);
                return true;
            }
            catch (TaskCanceledException)
            {
                // couldn´t stop because of timeout
            }
            catch (Exception)
            {
                // process were not stopped for some reason
            }
            return false;
        }

        /// <summary>
        /// Uses the same polling loop as StopProcess but terminates each match forcibly, so the
        /// process gets no chance to save its state.
        /// </summary>
        static bool KillProcess(string app, CancellationToken ct)
        {
            bool found = true;
            int numTasks = 0;
            try
            {
                do
                {
                    var processes = Process.GetProcessesByName(app);
                    numTasks += processes.Length;
                    foreach (var process in processes)
                    {
                        // Cancellation is only checked while matching processes are found; a round
                        // that finds none exits through the recount instead.
                        if (ct.IsCancellationRequested) throw new TaskCanceledException();
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {
                            // exception gets thrown if there is no process to kill
                        }
                    }
                    Thread.Sleep(100);
                    if (Process.GetProcessesByName(app).Length < 1) found = false;
                } while (found);
                return true;
            }
            catch (TaskCanceledException) { }
            catch (Exception)
            {
                // process were not stopped for some reason
            }
            return false;
        }

        static bool IsRunning(string app)
        {
            try
            {
                // GetProcessesByName expects the name without the ".exe" extension.
                return (Process.GetProcessesByName(app).Length > 0);
            }
            catch (TaskCanceledException) { }
            catch (Exception)
            {
                // probably not because this should not throw ever
            }
            return false;
        }

        /// <summary>
        /// Deletes the default profile's cookie database and creates an empty file in its place;
        /// any failure, typically the file held open by a running browser, is swallowed.
        /// </summary>
        static void ClearChromeCookies()
        {
            try
            {
                string FullPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Network"), "Cookies");
                if (File.Exists(FullPath))
                {
                    File.Delete(FullPath);
                }
                // Runs even when no file existed, so afterwards an empty Cookies file is present;
                // Close releases the handle that File.Create opens.
                File.Create(FullPath).Close();
            }
            catch (Exception)
            {
                // most often this means that the file is locked ... so that the user cannot modify it
            }
        }
        /// <summary>
        /// Works like the Chrome version, using Edge's default profile path.
        /// </summary>
        static void ClearEdgeCookies()
        {
            try
            {
                string FullPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Network"), "Cookies");
                if (File.Exists(FullPath))
                {
                    File.Delete(FullPath);
                }
                File.Create(FullPath).Close();
            }
            catch (Exception)
            {
                // most often this means that the file is locked ... so that the user cannot modify it
            }
        }
        /// <summary>
        /// Collects profile folders matching "*.default*" under both the local and roaming Firefox
        /// roots and replaces each cookies.sqlite with an empty file. A single exception, such as a
        /// missing profiles root, ends the whole method and leaves later profiles untouched.
        /// </summary>
        public static void ClearFirefoxCookies()
        {
            try
            {
                string LocalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Mozilla\Firefox\Profiles");
                string RoamingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");

                var profileFoldersLocal = Directory.GetDirectories(LocalPath, "*.default*").ToList<string>();
                var profileFoldersRoaming = Directory.GetDirectories(RoamingPath, "*.default*").ToList<string>();
                profileFoldersLocal.AddRange(profileFoldersRoaming);

                foreach (var folder in profileFoldersLocal)
                {
                    string FullPath = Path.Combine(folder, "cookies.sqlite");

                    if (File.Exists(FullPath))
                    {
                        File.Delete(FullPath);
                    }
                    File.Create(FullPath).Close();
                }
            }
            catch (Exception)
            {
                // most often this means that the file is locked ... so that the user cannot modify it
            }
        }
        #endregion helper methods
    }
}
