/*
 * Holds a status icon and its text; both are freely settable with no checks.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class StatusInfo
    {
        public _CREDENTIAL_PROVIDER_STATUS_ICON Icon { get; set; }

        public string Text { get; set; }
    }
}
