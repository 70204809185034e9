/*
 * Launches the app dock executable in a given session through
 * UnsafeNativeMethods.LaunchAsCurrentUser, and turns any failure into a logged false.
 */
using System;
using System.Reflection;
using System.IO;
using GateKeeper.Common;
using Serilog;

// https://www.codeproject.com/Articles/35773/Subsystem-for-Unix-based-Applications-SUA-Session
// https://stackoverflow.com/questions/8876191/how-to-start-applications-as-the-logged-in-user-from-a-windows-service
namespace GateKeeper.Service.Remote.Native
{
    #region "Native Method Wrapper Class"
    public sealed class LaunchApplications
    {
        static readonly string APP_DOCK_FILENAME = "GateKeeper.AppDock.Windows.exe";
        static readonly string GKFOLDER = Path.GetDirectoryName(
            Assembly.GetAssembly(typeof(GKRemoteService)).Location);
        public static bool LaunchAppDock(UInt32 sessionID = UInt32.MaxValue)
        {
            bool result = false;
            try
            {
                // The default of UInt32.MaxValue skips the launch and returns false. In
                // LaunchAsCurrentUser, by contrast, that value would mean the console session. Any
                // exception from the launch, including Win32 errors, also yields false.
                if (sessionID != UInt32.MaxValue)
                {
                    result = UnsafeNativeMethods.LaunchAsCurrentUser(APP_DOCK_FILENAME, "", sessionID);
                }
                Log.Information("LaunchAppDock: " + result.ToString());
            }
            catch (Exception)
            {
                Log.Error("LaunchAppDock failed");
            }
            return result;
        }
    }
    #endregion
}
