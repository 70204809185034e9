/*
 * Clears the saved cookies of Chrome, Edge and Firefox for one Windows user by replacing each
 * browser's cookie database with an empty file of the same name. Each method builds its paths from
 * the given username under C:\Users, so it reaches only profiles stored there. On success each
 * method returns true, and any I/O error is rethrown to the caller unchanged. The methods share no
 * state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GateKeeper.OktaCommon.Windows
{
    public static class Helpers
    {
        /// <summary>
        /// Only the Default profile folder is touched, so other Chrome profile folders keep their
        /// cookies.
        /// </summary>
        public static bool ClearChromeCookies(string username)
        {
            try
            {
                var localAppData = $@"C:\Users\{username}\AppData\Local";
                var chromeLogDir = Path.Combine(Path.Combine(localAppData, @"Google\Chrome\User Data\Default"), "Network");
                var cookieLocation = Path.Combine(chromeLogDir, "Cookies");

                if (File.Exists(cookieLocation))
                {
                    File.Delete(cookieLocation);
                }

                // An empty file is recreated after the delete; if the Network folder does not
                // exist, File.Create throws DirectoryNotFoundException, which the catch rethrows.
                File.Create(cookieLocation).Close();

                return true;
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace, so the method never returns false
                // and callers see failure only as an exception.
                throw;
            }
        }

        public static bool ClearEdgeCookies(string username)
        {
            try
            {
                var localAppData = $@"C:\Users\{username}\AppData\Local";
                var edgeLogDir = Path.Combine(Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default"), "Network");
                var cookieLocation = Path.Combine(edgeLogDir, "Cookies");
               
                if (File.Exists(cookieLocation))
                {
                    File.Delete(cookieLocation);
                }

                File.Create(cookieLocation).Close();

                return true;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static bool ClearFirefoxCookies(string username)
        {
            try
            {
                var localAppData = $@"C:\Users\{username}\AppData\Local";
                var roamingAppData = $@"C:\Users\{username}\AppData\Roaming";
                var mozillaLogDir = Path.Combine(localAppData, @"Mozilla\Firefox\Profiles");
                var roamingMozillaLogDir = Path.Combine(roamingAppData, @"Mozilla\Firefox\Profiles");
                // GetDirectories throws if the Local profiles folder is missing, so the Roaming
                // folder is then never searched; the pattern matches folder names such as
                // x.default-release.
                var profilelist = Directory.GetDirectories(mozillaLogDir, "*.default*").ToList();
                profilelist.AddRange(Directory.GetDirectories(roamingMozillaLogDir, "*.default*").ToList());

                foreach (var profile in profilelist)
                {
                    var cookieLocation = Path.Combine(profile, "cookies.sqlite");
                    if (File.Exists(cookieLocation))
                    {
                        File.Delete(cookieLocation);
                    }

                    File.Create(cookieLocation).Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
