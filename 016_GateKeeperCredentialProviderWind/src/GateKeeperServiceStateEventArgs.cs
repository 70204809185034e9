/*
 * Event data carrying one service state, held in a read-only property set once by the constructor.
 */
using GateKeeper.Common;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    public sealed class GateKeeperServiceStateEventArgs : EventArgs
    {
        public GateKeeperServiceState ServiceState { get; }
        public GateKeeperServiceStateEventArgs(GateKeeperServiceState serviceState)
        {
            ServiceState = serviceState;
        }
    }
}
