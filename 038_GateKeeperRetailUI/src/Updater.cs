/*
 * Checks whether a newer build of the given assembly is published on the current software channel.
 * The running assembly's version is compared with a version string downloaded from a URL built
 * from the channel in saved settings. Only when the remote version is higher are its notes fetched
 * as well. The one-argument overload calls the same check and discards the notes.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Retail.UI
{
    class Updater
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly string TEMP_DIR = Path.GetTempPath();

        public static bool CheckForUpdates(Assembly assemblyToCheck, ref string notes)
        {
            string localVersion = Updater.GetAssemblyVersion(assemblyToCheck, 3);
            Updater.log.Info("Updater started, current assembly version: " + assemblyToCheck);

            // The channel name from settings becomes a path segment of every download URL below.
            string softwareChannel = Settings.Load().SoftwareChannel;
            string baseDownloadURL = "https://downloads.example/software/retail/" + softwareChannel + "/";

            try
            {
                WebClient webClient = new WebClient();

                //get remote versions string
                string remoteVersion = webClient.DownloadString(new Uri(baseDownloadURL + "current-version.html"));

                //check that both versions are valid
                Version localV, remoteV;
                if (Version.TryParse(localVersion, out localV))
                {
                    if (Version.TryParse(remoteVersion, out remoteV))
                    {
                        // For example, a remote "2.5.0" against a local "2.4.1" counts as an
                        // update, while an equal or older remote version returns false.
                        bool updatePresent = remoteV > localV;
                        Updater.log.Info("Remote software assembly version: " + remoteV);
                        if (updatePresent == false)
                        {
                            Updater.log.Info("Using latest software");
                            return false;
                        }

                        // here our remote version parses and we have an update
                        try
                        {
                            // The notes path reuses the raw downloaded string, for example
                            // ".../stable/2.5.0/notes.html".
                            notes = webClient.DownloadString(new Uri(baseDownloadURL + remoteVersion + "/notes.html"));
                        }
                        catch (Exception)
                        {
                            // Missing notes still report an update, with empty notes.
                            notes = "";
                        }

                        return true;
                    }
                    else
                    {
                        Updater.log.Warn("Updater could not parse remote version");
                    }
                }
                else
                {
                    Updater.log.Error("Updater could not parse local version");
                }
            }
            catch (Exception ex)
            {
                // Any network or download failure is logged and reported as no update.
                Updater.log.Warn("Error checking for updates: ", ex);
            }

            // Reached after either version fails to parse or after an exception.
            return false;
        }


        /// <summary>
        /// Where the (older) HelpWindow sends the user for an update.
        /// </summary>
        public static readonly string SOFTWARE_URL = "https://downloads.example/software/retail/stable/";

        /// <summary>
        /// The HelpWindow's form: whether there is an update, without its notes.
        /// </summary>
        public static bool CheckForUpdates(Assembly assemblyToCheck)
        {
            // Receives the notes, which are never read.
            string notes = "";
            return CheckForUpdates(assemblyToCheck, ref notes);
        }

        public static string GetAssemblyVersion(Assembly assembly, int fieldCount)
        {
            return assembly.GetName().Version.ToString(fieldCount);
        }
    }
}
