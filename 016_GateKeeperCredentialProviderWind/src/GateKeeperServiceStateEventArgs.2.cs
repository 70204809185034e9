using GateKeeper.Common;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// GateKeeperServiceStateEventArgs.
    /// </summary>
    public sealed class GateKeeperServiceStateEventArgs : EventArgs
    {
        #region -- Properties --

        /// <summary>
        /// Gets the ServiceState.
        /// </summary>
        public CPGateKeeperServiceState ServiceState { get; }

        #endregion

        #region -- Constructors --

        /// <summary>
        /// Initializes a new instance of the <see cref="GateKeeperServiceStateEventArgs"/> class.
        /// </summary>
        public GateKeeperServiceStateEventArgs(CPGateKeeperServiceState serviceState)
        {
            // The state is fixed at construction; the property has no setter.
            this.ServiceState = serviceState;
        }

        #endregion
    }
}
