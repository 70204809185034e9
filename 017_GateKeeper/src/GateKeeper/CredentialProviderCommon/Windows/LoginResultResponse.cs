/*
 * Plain data passed to CredentialProviderBridge.OnLoginResult, which logs its result, message and
 * icon and forwards it unchanged to OnLoginResultAction.
 */
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using System.Security.AccessControl;
namespace GateKeeper.CredentialProviderCommon.Windows
{
    public class LoginResultResponse
    {
        public uint NtStatus { get; set; }
        public uint SubStatus { get; set; }
        public LoginResult LoginResult { get; set; }
        public string Message { get; set; }
        public GateKeeperStatusIcon Icon { get; set; }
    }
}
