using System;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;

namespace GateKeeper.Common
{
    /// <summary>
    /// Writes to the process's Serilog logger (Log.Logger, configured by each program), tagging
    /// each entry with the calling file and member. The message is a Serilog template filled from args.
    /// </summary>
    public static class LogHelper
    {
        public static void Info(string msg, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            For(memberName, filePath).Information(msg, args ?? new object[0]);
        }

        public static void Warn(string msg, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            For(memberName, filePath).Warning(msg, args ?? new object[0]);
        }

        public static void Debug(string msg, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            For(memberName, filePath).Debug(msg, args ?? new object[0]);
        }

        public static void Error(this Exception ex, string msg, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            For(memberName, filePath).Error(ex, msg, args ?? new object[0]);
        }

        public static void Error(string msg, object[] args = null, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            For(memberName, filePath).Error(msg, args ?? new object[0]);
        }

        private static ILogger For(string memberName, string filePath)
        {
            // The caller's path may be a Windows path: keep the file name after either separator.
            string file = Path.GetFileNameWithoutExtension((filePath ?? "").Replace('\\', '/'));
            return Log.Logger.ForContext("Caller", $"{file}.{memberName}");
        }
    }
}
