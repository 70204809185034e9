/*
 * Starts GateKeeper helper executables in a user's desktop session for the service, each through
 * NativeMethods.LaunchAsCurrentUser. Most launchers follow the same order. If IsSessionActive
 * reports a signed-in console user, they pass UInt32.MaxValue as the session. Otherwise they fall
 * back to the caller's sessionID, and they do nothing when that is also UInt32.MaxValue. Every
 * method catches all exceptions and logs them instead of throwing, so the bool methods report any
 * failure only as false.
 */
using System;
using System.IO;
using System.Reflection;
using GateKeeper.Native.Windows;
using Serilog;

namespace GateKeeper.Core
{
    public sealed class GateKeeperApps
    {
        /// <summary>
        /// Bare executable names, passed unchanged as the first argument to LaunchAsCurrentUser, so
        /// renaming a helper's output file means changing its constant here.
        /// </summary>
        private static readonly string    SWITCHUSER_FILENAME  = "GateKeeper.SwitchUser.Windows.exe";
        private static readonly string    CONNECTUSER_FILENAME = "GateKeeper.ConnectUser.Windows.exe";
        private static readonly string    APP_DOCK_FILENAME    = "GateKeeper.AppDock.Windows.exe";
        private static readonly string    RANGE_SETUP_FILENAME = "GateKeeper.Setup.Windows.exe";
        private static readonly string    UPDATER_FILENAME     = "GateKeeper.Updater.Windows.exe";
        private static readonly string    PREVENT_TIMEOUT_FILENAME = "GateKeeper.PreventTimeout.Windows.exe";
        private static readonly string    ISACTIVE_FILENAME = "GateKeeper.IsActive.Windows.exe";
        /// <summary>
        /// Folder holding the service assembly (GateKeeper.Core sits beside it).
        /// </summary>
        private static readonly string    GKFOLDER = Path.GetDirectoryName(Assembly.GetAssembly(typeof(GateKeeperApps)).Location);

        private static readonly string    SCREENLOCK_FILENAME = "GateKeeper.ScreenLock.Windows.exe";
        
        private static readonly string    LOCKER_FILENAME = "GateKeeper.Locker.exe";
        private static readonly string    ADUPDATE_FILENAME = "GateKeeper.ADUpdate.Windows.exe";

        /// <summary>
        /// Evaluated anew on each read: takes the active console session id from Windows and counts
        /// the session as active only when NativeMethods.GetUsername returns a non-empty name for
        /// it.
        /// </summary>
        public static bool IsSessionActive => !String.IsNullOrEmpty(NativeMethods.GetUsername((int)NativeMethods.WTSGetActiveConsoleSessionId()));

        /// <summary>
        /// sessionID defaults to UInt32.MaxValue, which here means no session was supplied; it is
        /// used only when no console user is signed in, e.g. a session id of 2 while the console is
        /// empty.
        /// </summary>
        public static bool LaunchSwitchUserDialog(uint sessionID = UInt32.MaxValue)
        {
            bool success = false;

            try
            {
                // A signed-in console user takes precedence: the call is then made with
                // UInt32.MaxValue and the caller's sessionID is ignored.
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(SWITCHUSER_FILENAME, "", UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {
                    success = NativeMethods.LaunchAsCurrentUser(SWITCHUSER_FILENAME, "", sessionID);
                }

                Log.Information($"LaunchSwitchUserDialog: {success}");
            }
            catch (Exception)
            {
                // The exception object is not logged, and success stays false when the launch call
                // threw.
                Log.Error($"LaunchSwitchUserDialog failed");
            }

            return success;
        }

        /// <summary>
        /// Same selection order as LaunchSwitchUserDialog, for the connect-user helper.
        /// </summary>
        public static bool LaunchConnectUserDialog(uint sessionID = UInt32.MaxValue)
        {
            bool success = false;

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(CONNECTUSER_FILENAME, "", UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {
                    success = NativeMethods.LaunchAsCurrentUser(CONNECTUSER_FILENAME, "", sessionID);
                }

                Log.Information($"LaunchConnectUserDialog: {success}");
            }
            catch (Exception)
            {
                Log.Error($"LaunchConnectUserDialog failed");
            }

            return success;
        }

        /// <summary>
        /// Returns false without trying to launch when no console user is signed in and no
        /// sessionID is given.
        /// </summary>
        public static bool LaunchAppDock(uint sessionID = UInt32.MaxValue)
        {
            bool success = false;

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(APP_DOCK_FILENAME, "", UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {
                    success = NativeMethods.LaunchAsCurrentUser(APP_DOCK_FILENAME, "", sessionID);
                }
                Log.Information($"LaunchAppDock: {success}");
            }
            catch (Exception)
            {
                Log.Error($"LaunchAppDock failed");
            }

            return success;
        }

        /// <summary>
        /// Takes no session id, so setup starts only while a console user is signed in; otherwise
        /// it logs and returns false.
        /// </summary>
        public static bool LaunchRangeSetup()
        {
            bool success = false;

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(RANGE_SETUP_FILENAME, "", UInt32.MaxValue);
                }
                Log.Information($"LaunchRangeSetup: {success}");
            }
            catch (Exception)
            {
                Log.Error($"LaunchRangeSetup failed");
            }

            return success;
        }

        /// <summary>
        /// Launches only for a signed-in console user; unlike the dialog launchers, it logs the
        /// exception object, so the cause of a failure appears in the log.
        /// </summary>
        public static bool CheckForUpdates()
        {
            try
            {
                if (IsSessionActive)
                {
                    return NativeMethods.LaunchAsCurrentUser(UPDATER_FILENAME, "", UInt32.MaxValue);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error launching updater");
                return false;
            }
        }

        /// <summary>
        /// Only the prevent case acts: with allow true nothing is launched or undone, and the
        /// launch result is discarded, so the caller cannot tell whether the helper started.
        /// </summary>
        public static void SetTimeoutPolicy(bool allow)
        {
            try
            {
                if(!allow)
                {
                    if (IsSessionActive)
                    {
                        NativeMethods.LaunchAsCurrentUser(PREVENT_TIMEOUT_FILENAME, "", UInt32.MaxValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error preventing timeout");
            }
        }

        /// <summary>
        /// This launcher writes a log entry only when an exception is caught, not for a successful
        /// or failed launch.
        /// </summary>
        public static bool LaunchIsActiveApp(uint sessionID = UInt32.MaxValue)
        {
            bool success = false;

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(ISACTIVE_FILENAME, "", UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {
                    success = NativeMethods.LaunchAsCurrentUser(ISACTIVE_FILENAME, null, sessionID);
                }
            }
            catch (Exception)
            {
                Log.Error($"LaunchIsActiveApp failed");
            }

            return success;
        }
        public static bool LaunchScreenLock(uint sessionID = UInt32.MaxValue)
        {
            // Logged on entry, before the session check, so every attempt shows in the log even
            // when nothing is launched.
            Log.Information("LaunchApplications::LaunchScreenLock");
            bool success = false;

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(SCREENLOCK_FILENAME, "", UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {   
                    success = NativeMethods.LaunchAsCurrentUser(SCREENLOCK_FILENAME, "", sessionID);
                }
            }
            catch (Exception)
            {
                Log.Error($"LaunchScreenLock failed");
            }

            return success;
        }

        /// <summary>
        /// Same selection order as LaunchScreenLock, starting the locker helper instead.
        /// </summary>
        public static bool LaunchLockWorkstation(uint sessionID = UInt32.MaxValue)
        {
            Log.Information("LaunchApplications::LaunchLockWorkstation");
            bool success = false;

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(LOCKER_FILENAME, "", UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {   
                    success = NativeMethods.LaunchAsCurrentUser(LOCKER_FILENAME, "", sessionID);
                }
            }
            catch (Exception)
            {
                Log.Error($"LaunchLockWorkstation failed");
            }

            return success;
        }

        /// <summary>
        /// The credential id and the days left before the password expires are passed to the tool
        /// as its two arguments; with neither, it looks for the credential itself.
        /// </summary>
        public static bool LaunchADUpdate(string id = "", string expiryDays = "", uint sessionID = UInt32.MaxValue)
        {
            bool success = false;
            // Joins the two values with one space and trims. For example, "abc" and "7" give "abc
            // 7", and id alone gives "abc". Both empty give "". With only expiryDays "7", the tool
            // gets "7" as its sole argument.
            string args = (id + " " + expiryDays).Trim();

            try
            {
                if (IsSessionActive)
                {
                    success = NativeMethods.LaunchAsCurrentUser(ADUPDATE_FILENAME, args, UInt32.MaxValue);
                }
                else if (sessionID != UInt32.MaxValue)
                {
                    success = NativeMethods.LaunchAsCurrentUser(ADUPDATE_FILENAME, args, sessionID);
                }
            }
            catch (Exception)
            {
                Log.Error($"LaunchADUpdate failed");
            }

            return success;
        }
    }
}
