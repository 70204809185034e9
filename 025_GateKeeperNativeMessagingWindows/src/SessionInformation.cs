/*
 * Snapshot returned for session-information: the host's session id and user name, plus client
 * status fields, the feature list and remote status copied in by Program.SessionInformation.
 * Fields whose source call returned no data keep their type defaults.
 */
using GateKeeper.Common;
using System;
using System.Collections.Generic;

namespace GateKeeper.NativeMessaging.Windows
{
    public class SessionInformation
    {
        public int SessionID { get; set; }
        public string Username { get; set; }
        public Version Version { get; set; }
        public string VersionAsString { get; set; }
        public int BLECount { get; set; }
        public int FPCount { get; set; }
        public ServerStatus ServerStatus { get; set; }
        public DateTime ServerSync { get; set; }
        public DateTime NextServerSync { get; set; }
        public string ServerURL { get; set; }
        public List<CredentialFeature> ClientFeatures { get; set; }
        public string RemoteVersion { get; set; }
        public bool IsRemote { get; set; }
        public string ComputerName { get; set; }
    }
}
