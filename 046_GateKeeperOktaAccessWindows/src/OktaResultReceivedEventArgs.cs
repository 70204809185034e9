/*
 * Carries an OktaResponse together with an IsPrimary flag, which is false unless the caller passes
 * true.
 */
using System;
using GateKeeper.OktaCommon.Windows;

namespace GateKeeper.OktaAccess.Windows
{
    public sealed class OktaResultReceivedEventArgs : EventArgs
    {
        public OktaResponse OktaResult { get; }

        public bool IsPrimary { get; }

        public OktaResultReceivedEventArgs(OktaResponse oktaResult, bool isPrimary = false)
        {
            OktaResult = oktaResult;
            IsPrimary = isPrimary;
        }
    }
}
