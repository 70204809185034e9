/*
 * Outcome of a page's OnLogin as read by GetSerialization: NextPage wins, a missing credential
 * shows StatusInfo, and UpdatedPassword selects a password change.
 */
using System.Net;

namespace GateKeeper.CredentialProvider.Remote
{
    public class LoginStructure
    {
        public NetworkCredential Credential { get; set; }

        public string UpdatedPassword { get; set; }

        public CredentialPage NextPage { get; set; }

        public StatusInfo StatusInfo { get; set; } = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };

    }
}
