/*
 * Records each OktaException in GKOktaProfile and then broadcasts it, together with a primary
 * flag, to static subscribers.
 */
using GateKeeper.OktaCommon.Windows;

using System;

namespace GateKeeper.OktaAccess.Windows
{
    public static class OktaExceptionProvider
    {
        /// <summary>
        /// Subscribers to this static event stay attached until they unsubscribe, and the sender is
        /// always null.
        /// </summary>
        public static event EventHandler<OktaExceptionReceivedEventArgs> OnOktaExceptionReceived;

        public static void HandleOktaException(OktaException oktaException, bool isPrimary = false)
        {
            // The exception is stored before the event fires, so handlers can read
            // GKOktaProfile.OktaException.
            GKOktaProfile.OktaException = oktaException;
            OnOktaExceptionReceived?.Invoke(null, new OktaExceptionReceivedEventArgs(oktaException, isPrimary));
        }
    }

    public sealed class OktaExceptionReceivedEventArgs : EventArgs
    {
        public OktaException OktaException { get; }
        public bool IsPrimary { get; }

        public OktaExceptionReceivedEventArgs(OktaException oktaException, bool isPrimary = false)
        {
            OktaException = oktaException;
            IsPrimary = isPrimary;
        }
    }
}
