/*
 * Status data read from JSON by DataService.GetClientStatus, which fills Version afterwards by
 * parsing VersionAsString with its double quotes removed.
 */
using System;

namespace GateKeeper.AppDock.Windows.Models
{
    public class ClientStatus
    {
        public Version Version { get; set; }
        public string VersionAsString { get; set; }
        public int BLECount { get; set; }
        public int FPCount { get; set; }
        public ServerStatus ServerStatus { get; set; }
        public DateTime ServerSync { get; set; }
        public string ServerURL { get; set; }
    }

}
