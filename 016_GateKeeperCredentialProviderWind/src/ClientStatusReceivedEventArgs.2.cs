using GateKeeper.Common;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// ClientStatusReceivedEventArgs.
    /// </summary>
    public sealed class ClientStatusReceivedEventArgs : EventArgs
    {
        #region -- Properties --

        /// <summary>
        /// Gets the ClientStatusResult.
        /// </summary>
        public Result<CPClientStatus> ClientStatusResult { get; }

        #endregion

        #region -- Constructors --

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientStatusReceivedEventArgs"/> class.
        /// </summary>
        public ClientStatusReceivedEventArgs(Result<CPClientStatus> clientStatusResult)
        {
            // The result is stored as given, with no check on whether it succeeded. Handlers must
            // test it themselves.
            this.ClientStatusResult = clientStatusResult;
        }

        #endregion
    }
}
