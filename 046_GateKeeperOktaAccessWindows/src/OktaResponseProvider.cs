/*
 * Records each Okta response as the profile's current result, clears any earlier exception, then
 * raises a static event with a null sender; isPrimary marks the password step.
 */
using GateKeeper.OktaCommon.Windows;
using System;

namespace GateKeeper.OktaAccess.Windows
{
    public static class OktaResponseProvider
    {
        public static event EventHandler<OktaResultReceivedEventArgs> OnOktaResultReceived;

        public static void HandleOktaResult(OktaResponse oktaResult, bool isPrimary = false)
        {
            GKOktaProfile.OktaResult = oktaResult;

            GKOktaProfile.OktaException = null;

            OnOktaResultReceived?.Invoke(null, new OktaResultReceivedEventArgs(oktaResult, isPrimary));
        }
    }
}
