/*
 * Carries the service's connection state and last sync time; LastSynced stays DateTime.MinValue
 * when never set.
 */
using System;

namespace GateKeeper.AppDock.Windows
{
    public enum ServerStatusEnum
    {
        NotConnected,
        AwaitingApproval,
        Connected,
        ResetRequired
    }

    public class ServerStatus
    {
        public ServerStatusEnum Status { get; set; }
        public DateTime LastSynced { get; set; } = DateTime.MinValue;
    }
}
