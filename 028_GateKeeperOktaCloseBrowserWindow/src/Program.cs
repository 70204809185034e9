/*
 * Closes web browsers and clears their cookies, logging each run to a per-user rolling file. Main
 * sets up Serilog, then reads settings.json, where a non-empty Browser value narrows the default
 * chrome/msedge/firefox list to that one name. The chosen list is passed first to
 * ExecuteStopCommand and then to ClearAllCookies.
 */
using GateKeeper.AppManagement.Windows;
using GateKeeper.OktaCommon.Windows;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GateKeeper.OktaCloseBrowser.Windows
{
    // Inside the namespace, so that it is found before the namespace GateKeeper.AppManagement.
    using AppManagement = GateKeeper.AppManagement.Windows.AppManagement;

    /// <summary>
    /// https://github.com/serilog/serilog-sinks-file
    /// https://raw.githubusercontent.com/serilog/serilog-sinks-file/master/sample/Sample.WithRollingPolicy/Program.cs
    /// </summary>
    class Program
    {
        /// <summary>
        /// Default browser names, replaced in Main when settings name a browser.
        /// </summary>
        private static List<string> _applications = new List<string> {"chrome", "msedge", "firefox" };

        static int Main(string[] args)
        {
            // Logs under CommonApplicationData\GateKeeper in one file per user name; Debug passes
            // the logger, but the file sink keeps Information and above, rolling at 8 MiB (8388608
            // bytes) and retaining four files.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", $"OktaBrowserClose-{Environment.UserName}.txt")
                                , restrictedToMinimumLevel: LogEventLevel.Information
                                , fileSizeLimitBytes: 8388608
                                , outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                                , rollOnFileSizeLimit: true
                                , retainedFileCountLimit: 4)
                .CreateLogger();

            Log.Information("=====================================");
            Log.Information($"GateKeeper.OktaCloseBrowserAndClearCookies.Windows Launched. UserName: {Environment.UserName}. ProcessId = {Process.GetCurrentProcess().Id}");

            // The relative path resolves against the current working directory.
            string fileContent = File.ReadAllText("settings.json");
            if(!string.IsNullOrEmpty(fileContent))
            {
                var settings = JsonConvert.DeserializeObject <OktaLaunchSettings>(fileContent);
                if(settings != null && !string.IsNullOrEmpty(settings.Browser))
                {
                    // Replaces the whole list with one lowercased name, so "Chrome" becomes
                    // "chrome".
                    _applications = new List<string> { settings.Browser.ToLower() };
                }
            }

            AppManagement.ExecuteStopCommand(_applications);
            AppManagement.ClearAllCookies(_applications);

            Log.Information("GateKeeper.OktaCloseBrowserAndClearCookies.Windows Finished");
            Log.Information("=====================================");

            // Returns 0 whatever the two AppManagement calls did.
            return 0;
        }
    }
}
