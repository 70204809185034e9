/*
 * Event data carrying one client-status result, held in a read-only property set once by the
 * constructor.
 */
using GateKeeper.Common;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    public sealed class ClientStatusReceivedEventArgs : EventArgs
    {
        public Result<CPClientStatus> ClientStatusResult { get; }
        public ClientStatusReceivedEventArgs(Result<CPClientStatus> clientStatusResult)
        {
            ClientStatusResult = clientStatusResult;
        }
    }
}
