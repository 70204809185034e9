/*
 * Carries user, credential and device IDs plus login and OTP flags defaulting to false;
 * ConnectCredentialDto adds nothing to its base.
 */
using System;

namespace GateKeeper.Common
{

    public class ConnectCredentialDtoBase
    {
        public Guid UserID { get; set; }
        public Guid CredentialID { get; set; }
        public Guid DeviceID { get; set; }
        public bool IsLogin { get; set; } = false;
        public bool IsOtp { get; set; } = false;
    }

    public class ConnectCredentialDto : ConnectCredentialDtoBase
    {
    }
}
