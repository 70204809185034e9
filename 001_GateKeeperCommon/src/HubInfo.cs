/*
 * Describes a hub server: host, port, version, status, and the times of the last and next sync.
 */
using System;

namespace GateKeeper.Common
{
    public class HubInfo
    {
        public string? Host { get; set; }
        public int Port { get; set; }
        public Version? Version { get; set; }
        public ServerStatus Status { get; set; }
        public DateTime LastSynced { get; set; }
        public DateTime NextSync { get; set; }
    }
}
