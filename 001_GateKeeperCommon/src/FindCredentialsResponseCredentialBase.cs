using System;
using System.Net;

namespace GateKeeper.Common
{
    /// <summary>
    /// One credential the service offers for a sign-in: whose it is, the Windows credential itself,
    /// and what the logon screen must still ask for.
    /// </summary>
    public class FindCredentialsResponseCredentialBase : ConnectCredentialDtoBase
    {
        public string DisplayName { get; set; }
        public NetworkCredential Credential { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool DeviceSecured { get; set; }
        public bool PINExpired { get; set; }
        public bool RequirePassword { get; set; }
        public bool IsKiosk { get; set; }
        public bool PhoneAppRegistered { get; set; }
        public DateTime PhoneAppRegistrationPromptDate { get; set; }
    }
}
