/*
 * Sets up the process-wide Serilog logger once and exposes Info, Warn, Debug and Error wrappers
 * that forward to LogHelper. The static constructor runs before the first member is used. It picks
 * a system or user log file by whether the current Windows identity is LocalSystem, then assigns
 * Log.Logger. Each wrapper passes the caller's member name and file path on, so records name the
 * real call site. Each call also runs through SafeLog, which diverts a logging exception to a
 * fallback file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Events;
using System.Security.Principal;
using GateKeeper.Common;
namespace GateKeeper.CredentialProviderCommon.Windows.Helpers
{
    public static class CPLogHelper
    {
        public static bool IsInitialized { get; }

        private static bool IsSystemSession()
        {
            // Mono has no Windows account SIDs; there the log is the user one.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            // A missing User SID counts as not System.
            return WindowsIdentity.GetCurrent().User?.IsWellKnown(WellKnownSidType.LocalSystemSid) ?? false;
        }

        static CPLogHelper()
        {
            // Dynamic log file selection (User vs System)
            string logFile = IsSystemSession() ? "cpnetlog_system.txt" : "cpnetlog_user.txt";
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GateKeeper",
                logFile);

            // Minimum level Debug lets Debug events into the pipeline, but the file sink keeps
            // only Information and above. Files roll at 8388608 bytes (8 MiB) and never by time,
            // and at most 4 are retained.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(logPath,
                    restrictedToMinimumLevel: LogEventLevel.Information,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 8388608L,
                    rollingInterval: Serilog.RollingInterval.Infinite,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 4)
                .CreateLogger();

            LogHelper.Info($"Credential Provider Log Initialized. System Session: {IsSystemSession()}");
        }

        #region Logging Methods (Matching LogHelper.cs)

        /// <summary>
        /// The caller-info defaults are filled in at the site that calls Info, not inside this
        /// class.
        /// </summary>
        public static void Info(string message = "", object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            SafeLog(() => LogHelper.Info(message, args, memberName, filePath));
        }

        public static void Warn(string message, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            SafeLog(() => LogHelper.Warn(message, args, memberName, filePath));
        }

        public static void Debug(string message, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            SafeLog(() => LogHelper.Debug(message, args, memberName, filePath));
        }

        public static void Error(Exception ex, string message, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            SafeLog(() => LogHelper.Error(ex, message, args, memberName, filePath));
        }

        public static void Error(string message, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            SafeLog(() => LogHelper.Error(message, args, memberName, filePath));
        }

        // Internal safety wrapper: Zero-dependency fallback
        private static void SafeLog(System.Action action)
        {
            try
            {
                // An exception from the logging call is caught here so that logging does not break
                // the caller.
                action();
            }
            catch (Exception ex)
            {
                // Raw file write to ensure we always have SOME evidence even if log file is totally locked/failed
                var fallback = @"C:\ProgramData\GateKeeper\gkcp_fallback.txt";
                // Writes the local time and the full exception text; if this append fails as well,
                // its exception is not caught and reaches the caller.
                System.IO.File.AppendAllText(fallback, $"{DateTime.Now} FAILED CPLogHelper: {ex}{Environment.NewLine}");
            }
        }
        #endregion
    }
}
