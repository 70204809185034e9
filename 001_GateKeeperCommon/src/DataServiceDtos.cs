using GateKeeper.Common.LocalServerDto;

namespace GateKeeper.Common
{
    /// <summary>
    /// The logon screen's connect request; the service reads it as a ConnectCredentialDto.
    /// </summary>
    public class CPConnectCredentialDto : ConnectCredentialDtoBase
    {
    }

    /// <summary>
    /// A user a credential can be shared with, as the service lists them from the hub.
    /// </summary>
    public class ShareUser : ShareUsersListFromServerDto
    {
    }

    /// <summary>
    /// A one-time-password setup as the service answers it (OTPSetupDto).
    /// </summary>
    public class OTPSetup : OTPSetupDto
    {
    }

    /// <summary>
    /// Whether this computer is reached through the remote host, and that host's version.
    /// </summary>
    public class RemoteStatus
    {
        public bool IsRemote { get; set; }
        public string RemoteVersion { get; set; }
    }
}
