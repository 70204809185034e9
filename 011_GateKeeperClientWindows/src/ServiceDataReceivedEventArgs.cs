/*
 * Wraps the client status result DataProvider passes to OnServiceDataReceived on every poll,
 * failures included.
 */
using System;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class ServiceDataReceivedEventArgs : EventArgs
{
    public Result<ClientStatus> ServiceResult { get; }


    public ServiceDataReceivedEventArgs(Result<ClientStatus> serviceResult)
    {
        ServiceResult = serviceResult;
    }
}
