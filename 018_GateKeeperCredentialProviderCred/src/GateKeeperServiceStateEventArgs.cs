/*
 * Carries a GateKeeper service state to event handlers; the value is set once in the constructor
 * and then read-only.
 */
using System;

using GateKeeper.Common;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public sealed class GateKeeperServiceStateEventArgs : EventArgs
    {
        public GateKeeperServiceState ServiceState { get; }

        public GateKeeperServiceStateEventArgs(GateKeeperServiceState serviceState)
        {
            this.ServiceState = serviceState;
        }
    }
}
