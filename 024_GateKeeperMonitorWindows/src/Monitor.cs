/*
 * Watches for unlock notifications from the GateKeeper local API and, for each application listed
 * in monitor.json, either just makes sure it is running or restarts it with cleared browser
 * cookies. Main takes a per-user mutex, sets up file logging, loads the app list, connects to the
 * API, and then blocks forever while Unlocked handles events. Unlocked compares the new user with
 * CurrentUser, which is shared static state updated after each event. When the user changes, it
 * stops (then kills if needed), clears cookies, and starts again, in that order, with one-second
 * pauses between the steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Serilog;
using GateKeeper.API;
using Newtonsoft.Json;

namespace GateKeeper.Monitor.Windows
{
    /// <summary>
    /// Deserialized from monitor.json; the initializer leaves Apps as an empty list if the JSON has
    /// no Apps entry.
    /// </summary>
    public class Monitor
    {
        public List<Application> Apps = new List<Application>();
    }

    /// <summary>
    /// Name is used both as the executable passed to Process.Start and as the process name for
    /// Process.GetProcessesByName, which matches names without the ".exe" extension, so it has to
    /// work for both.
    /// </summary>
    public class Application
    {
        public string Name { get; set; }
        public string Arguments { get; set; }
    }

    internal class Program
    {
        /// <summary>
        /// User seen at the last unlock, or at connect time; Unlocked compares against it and then
        /// overwrites it.
        /// </summary>
        private static UserInfo CurrentUser = null;

        /// <summary>
        /// Milliseconds before each stop or kill attempt's CancellationTokenSource cancels its
        /// token.
        /// </summary>
        private static int Timeout = 5000;

        private static string mutexName = "8b3b9bfa-024d-4746-a871-a9316309a17a";
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current session, and appending the user name
        /// gives each user their own instance lock.
        /// </summary>
        private static Mutex mutex = new Mutex(false, "Local\\" + mutexName + "-" + Environment.UserName);

        private static Monitor monitor;

        /// <summary>
        /// WaitOne(0, false) returns at once; if another instance already holds the mutex, this one
        /// exits with 0. The mutex sits in a static field, so it stays referenced for the life of
        /// the process.
        /// </summary>
        private static int Main()
        {
            // Make sure only one instance runs at a time
            if (!mutex.WaitOne(0, false))
            {
                return 0;
            }

            // The logger itself allows Debug, but the file sink only writes Information and above;
            // files roll at 8388608 bytes (8 MiB), and only 4 files are kept.
            Log.Logger = new LoggerConfiguration()
                            .MinimumLevel.Debug()
                            .WriteTo.File(
                                path: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper\\monitorlog-" + Environment.UserName + ".txt"),
                                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                fileSizeLimitBytes: 8388608,
                                shared: false,
                                rollOnFileSizeLimit: true,
                                retainedFileCountLimit: 4
                            )
                            .CreateLogger();

            // Relative path, so it resolves against the current working directory. A JSON literal
            // null gives a null monitor, which Unlocked checks for.
            var streamReader = new StreamReader("monitor.json");
            var jsonString = streamReader.ReadToEnd();
            monitor = JsonConvert.DeserializeObject<Monitor>(jsonString);

            var api = new APIChannel();
            // Retries every 100 ms with no upper limit until ConnectAPI returns true.
            do
            {
                Log.Information("Connecting API...");
                Thread.Sleep(100);
            } while (!api.ConnectAPI());


            Log.Information("Connected Local API");

            // Subscribes to the Unlocked event
            api.OnUnlock = Unlocked;
            // Seeds CurrentUser so that the first unlock can tell a change of user from the same
            // user returning.
            CurrentUser = api.ConnectedUser;
            // Keeps Main from returning so the process stays alive for the OnUnlock callback.
            while (true)
            {
                Thread.Sleep(1000);
            }
        }


        private static void Unlocked(UserInfo newUser)
        {
            Log.Information("==========================================");
            Log.Information("OnUnlockEventReceived");

            if (CurrentUser != null)
            {
                Log.Information($"Unlocked: Previous User: {CurrentUser}");
            }

            if (newUser != null)
            {
                Log.Information($"Unlocked: New User: {newUser}");
            }

            // True when there was no previous user, or when the new user's ID differs. For
            // example, previous ID 5 and new ID 7 gives true, so apps are restarted with cookies
            // cleared. Same ID 5 gives false, so only missing apps are started. A null newUser
            // with a known previous user also gives false.
            var isLoginCompleteWithPersonalProfile = (CurrentUser == null || (newUser != null && newUser.ID != CurrentUser.ID));

            if (monitor != null && monitor.Apps.Count > 0)
            {
                if (isLoginCompleteWithPersonalProfile)
                {
                    // Order matters: ClearAllCookies only touches browsers that are no longer
                    // running, so the stop has to finish first; the sleeps give processes time to
                    // exit.
                    ExecuteStopCommand(monitor.Apps);
                    Thread.Sleep(1000);
                    ClearAllCookies(monitor.Apps);
                    Thread.Sleep(1000);
                    ExecuteStartCommand(monitor.Apps);
                }
                else
                {
                    ExecuteStartCommand(monitor.Apps);
                }
            }

            // Stored even when null, so after a null user the next unlock counts as a fresh login.
            CurrentUser = newUser;
            Log.Information("==========================================");

        }

        /// <summary>
        /// Starts only the apps that have no process under their name, so instances already running
        /// are not duplicated.
        /// </summary>
        private static void ExecuteStartCommand(List<Application> apps)
        {
            foreach (var app in apps)
            {
                if (!IsRunning(app))
                {
                    StartProcess(app);
                }
            }
        }

        /// <summary>
        /// Each app gets its own 5-second token. A graceful stop is tried first, and a forced kill
        /// only if that returns false (timed out or failed). .Result blocks the caller until each
        /// attempt finishes. The returned value reflects only the last app processed.
        /// </summary>
        private static bool ExecuteStopCommand(List<Application> apps)
        {

            var success = false;
            foreach (var app in apps)
            {
                var ct = new CancellationTokenSource(Timeout);
                success = Task.Run(() =>
                {
                    return StopProcess(app, ct.Token);
                }, ct.Token).Result;

                if (!success)
                {
                    ct = new CancellationTokenSource(Timeout);
                    success = Task.Run(() =>
                    {
                        return KillProcess(app, ct.Token);
                    }, ct.Token).Result;
                }
            }

            return success;
        }

        private static bool StartProcess(Application app)
        {
            Log.Information("Starting " + app.Name);
            // A null Arguments is turned into an empty string before it goes into
            // ProcessStartInfo.
            var arguments = string.IsNullOrEmpty(app.Arguments) ? "" : app.Arguments;

            try
            {
                var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = app.Name,
                    Arguments = arguments,
                };

                var result = process.Start();
                Log.Information($"StartProcess Result = {result}, PID = {process.Id}, SessionId = {process.SessionId}, HasExited = {process.HasExited}");
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"StartProcess Exception: {e}");
            }
            return false;
        }

        /// <summary>
        /// Repeats passes until no process with this name remains. Each pass asks every window to
        /// close, then waits 100 ms. Because the counter adds each pass's count, a process still
        /// seen on a second pass is counted twice: 2 processes, then 1 left, logs #3.
        /// </summary>
        private static bool StopProcess(Application app, CancellationToken ct)
        {
            Log.Information("Stopping processes for " + app.Name);

            var isRunning = true;
            var counter = 0;
            try
            {
                do
                {
                    var processes = Process.GetProcessesByName(app.Name);
                    counter += processes.Length;

                    foreach (var process in processes)
                    {
                        // Cancellation is only checked per process inside a pass; once the token
                        // times out, the thrown exception is caught below and the method returns
                        // false, which triggers KillProcess.
                        if (ct.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }
                        try
                        {
                            process.CloseMainWindow();
                            // Close only releases this Process object's resources; it does not end
                            // the process, which is why the loop checks again afterwards.
                            process.Close();
                        }
                        catch (Exception e)
                        {
                            Log.Error(e.Message);
                        }
                    }
                    Thread.Sleep(100);

                    if (Process.GetProcessesByName(app.Name).Length < 1)
                    {
                        isRunning = false;
                    }
                }
                while (isRunning);

                Log.Information($"Closed {app.Name} #{counter} processes");
                return true;
            }
            catch (TaskCanceledException tce)
            {
                Log.Error("TaskCanceledException in StopTask for " + app.Name + ": Reason = " + tce.Message);
            }
            catch (Exception e)
            {
                Log.Error("Exception in StopTask for " + app.Name + ": Reason = " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Same loop and counting as StopProcess, but ends processes forcibly with Kill. It returns
        /// false if the token cancels before all processes with this name are gone.
        /// </summary>
        private static bool KillProcess(Application app, CancellationToken ct)
        {
            Log.Information("Killing processes for " + app.Name);

            var isRunning = true;
            var counter = 0;
            try
            {
                do
                {
                    var processes = Process.GetProcessesByName(app.Name);
                    counter += processes.Length;
                    foreach (var process in processes)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception e)
                        {
                            Log.Error(e.Message);
                        }
                    }
                    Thread.Sleep(100);

                    if (Process.GetProcessesByName(app.Name).Length < 1)
                    {
                        isRunning = false;
                    }
                }
                while (isRunning);

                Log.Information($"Killed {app.Name} #{counter} processes");
                return true;
            }
            catch (TaskCanceledException tce)
            {
                Log.Error("TaskCanceledException in StopTask: Reason = " + tce.Message);
            }
            catch (Exception e)
            {
                Log.Error("Exception in StopTask: Reason = " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Any exception makes this report false, the same answer as "not running".
        /// </summary>
        private static bool IsRunning(Application app)
        {
            Log.Information("Checking processes for " + app.Name);
            try
            {
                var processes = Process.GetProcessesByName(app.Name);
                return processes.Length != 0;
            }
            catch (TaskCanceledException tce)
            {
                Log.Error("TaskCanceledException in IsRunning: Reason = " + tce.Message);
            }
            catch (Exception e)
            {
                Log.Error("Exception in IsRunning: Reason = " + e.Message);
            }
            return false;
        }



        /// <summary>
        /// Clears cookies only for apps that are not running. The browser is chosen by a
        /// case-insensitive substring of the name, so a name containing "edge" selects Edge. Names
        /// matching none of the three are skipped.
        /// </summary>
        private static void ClearAllCookies(List<Application> apps)
        {
            foreach (var app in apps)
            {
                if (!IsRunning(app))
                {
                    if (app.Name.ToLower().Contains("chrome"))
                    {
                        ClearChromeCookies();
                    }
                    else if (app.Name.ToLower().Contains("edge"))
                    {
                        ClearEdgeCookies();
                    }
                    else if (app.Name.ToLower().Contains("firefox"))
                    {
                        ClearFirefoxCookies();
                    }
                }
            }
        }


        private static void ClearChromeCookies()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Targets only the Default profile's Network\Cookies file under
                // LocalApplicationData.
                var chromeCookiePath = Path.Combine(Path.Combine(localAppData, "Google\\Chrome\\User Data\\Default\\Network"), "Cookies");
                //  Check File exists if yes -> delete the cookies
                if (File.Exists(chromeCookiePath))
                {
                    File.Delete(chromeCookiePath);
                }
                //  Recreate an empty file after old one has been deleted
                File.Create(chromeCookiePath).Close();
                Log.Information("Cleared Chrome cookies");
            }
            catch (Exception ex)
            {
                Log.Error("Error clearing chrome cookies: " + ex.Message);
            }
        }

        private static void ClearEdgeCookies()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Same delete-and-recreate steps as Chrome, applied to Edge's Default profile.
                var edgeCookiePath = Path.Combine(Path.Combine(localAppData, "Microsoft\\Edge\\User Data\\Default\\Network"), "Cookies");
                //  Check File exists if yes -> delete the cookies
                if (File.Exists(edgeCookiePath))
                {
                    File.Delete(edgeCookiePath);
                }
                //  Recreate an empty file after old one has been deleted
                File.Create(edgeCookiePath).Close();
                Log.Information("Cleared Edge cookies");
            }
            catch (Exception ex)
            {
                Log.Error("Error clearing Edge cookies: " + ex.Message);
            }
        }

        /// <summary>
        /// Gathers profile folders matching "*.default*" under both the local and the roaming
        /// Firefox Profiles directories, then replaces cookies.sqlite in each with an empty file.
        /// </summary>
        public static void ClearFirefoxCookies()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var profilePath = Path.Combine(localAppData, "Mozilla\\Firefox\\Profiles");
                var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var userProfilePath = Path.Combine(roamingAppData, "Mozilla\\Firefox\\Profiles");
                // If either Profiles directory does not exist, GetDirectories throws; the catch
                // logs it, and no profile is cleared on that call.
                var cookieList = Directory.GetDirectories(profilePath, "*.default*").ToList();
                cookieList.AddRange(Directory.GetDirectories(userProfilePath, "*.default*").ToList());
                foreach (var cookie in cookieList)
                {
                    var cookieFilePath = Path.Combine(cookie, "cookies.sqlite");
                    //  Check File exists if yes -> delete the cookies
                    if (File.Exists(cookieFilePath))
                    {
                        File.Delete(cookieFilePath);
                    }
                    //  Recreate an empty file after old one has been deleted
                    File.Create(cookieFilePath).Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error clearing Firefox cookies: " + ex.Message);
            }
        }
    }
}
