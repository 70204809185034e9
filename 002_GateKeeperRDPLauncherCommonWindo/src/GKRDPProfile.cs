/*
 * Keeps one static set of RDP launch state shared across the process: credential flags, the chosen
 * credential, launch settings and matched credentials.
 */
using GateKeeper.Common;
using System.Collections.Generic;

namespace GateKeeper.RDPLauncherCommon.Windows
{
    public static class GKRDPProfile
    {
        public static bool HasCredential { get; set; } = false;
        public static bool UpdatedCredential { get; set; } = false;
        /// <summary>
        /// Starts as null, as do the settings and matched list, so readers must check before use.
        /// </summary>
        public static Credential RDPCredential { get; set; } = null;
        public static RDPLaunchSettings RDPLaunchSettings { get; set; } = null;
        public static List<Credential> MatchedCredentials { get; set; } = null; // will store all the creds that matches current destinations
    }
}
