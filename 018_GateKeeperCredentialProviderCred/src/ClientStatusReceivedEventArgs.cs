/*
 * Carries one client status result to event handlers; the value is fixed at construction and
 * exposed only through a getter.
 */
using System;

using GateKeeper.Common;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public sealed class ClientStatusReceivedEventArgs : EventArgs
    {
        public Result<CPClientStatus> ClientStatusResult { get; }

        public ClientStatusReceivedEventArgs(Result<CPClientStatus> clientStatusResult)
        {
            this.ClientStatusResult = clientStatusResult;
        }
    }
}
