/*
 * Reads the assembly's version and compares it with a version string downloaded from the update
 * address. CheckForUpdates returns true only when both strings parse and the remote version is
 * greater. A download error, an unparsable string, or an equal or older remote version all yield
 * false, with a log entry.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;

namespace GateKeeper.Retail
{
    class Updater
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string UPDATE_URL = "http://www.vendor-site.example/version/version.html";
        public static readonly string SOFTWARE_URL = "http://www.vendor-site.example/software/";

        public static string GetAssemblyVersion(Assembly assembly, int fieldCount)
        {
            return assembly.GetName().Version.ToString(fieldCount);
        }

        public static bool CheckForUpdates(Assembly assemblyToCheck)
        {
            string updateVersion = "";
            string programVersion = GetAssemblyVersion(assemblyToCheck, 3);
            // Download the version file and compare against the program's Assembly version number
            log.Info("Updater started, current assembly version: " + assemblyToCheck);
            try
            {
                var webClient = new WebClient();
                // The whole response body must parse as a version string, such as 1.5.0.
                updateVersion = webClient.DownloadString(new Uri(UPDATE_URL));

                Version program;
                if (Version.TryParse(programVersion, out program))
                {
                    Version update;
                    if (Version.TryParse(updateVersion, out update))
                    {
                        // Version compares part by part: local 1.4.2 against remote 1.5.0 gives
                        // true, and against 1.4.2 gives false.
                        var newVersionAvailable = update > program;
                        log.Info("Remote software assembly version: " + update);
                        if (newVersionAvailable == true)
                        {
                            return true;
                        }
                        else
                        {
                            log.Info("Using latest software");
                            return false;
                        }
                    }
                    else
                    {
                        log.Warn("Updater could not parse remote version");
                    }
                }
                else
                {
                    log.Error("Updater could not parse local version");
                }
            }
            catch (Exception e)
            {
                // Network and parse exceptions are logged and swallowed, so the caller just sees
                // false.
                log.Warn("Error checking for updates: ", e);
            }
            return false;
        }
    }
}
