/*
 * Login data holders: Credential and UpdatedPassword start null, ChangedCredential false. Each
 * instance gets its own StatusInfo set to CPSI_NONE with empty text, so StatusInfo is non-null by
 * default.
 */
using CredProvider.NET.Interop2;
using System.Net;
using System.Security;

namespace GateKeeper.CredentialProviderCommon.Windows.Models
{
    public class LoginStructureBase
    {
        public NetworkCredential Credential { get; set; }
        public string UpdatedPassword { get; set; }
        public bool ChangedCredential { get; set; } = false;
        public StatusInfo StatusInfo { get; set; } = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
    }

    public class StatusInfo
    {
        public _CREDENTIAL_PROVIDER_STATUS_ICON Icon { get; set; }
        public string Text { get; set; }
    }
}
