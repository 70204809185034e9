/*
 * Carries the new service state, which DataProvider reports only when the polled connection state
 * changes.
 */
using System;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class GateKeeperServiceStateEventArgs : EventArgs
{
    public GateKeeperServiceState ServiceState { get; }

    public GateKeeperServiceStateEventArgs(GateKeeperServiceState serviceState)
    {
        ServiceState = serviceState;
    }
}
