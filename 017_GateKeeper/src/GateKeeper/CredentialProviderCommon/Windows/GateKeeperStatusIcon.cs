/*
 * Icon choices for a status message, with None as the zero default.
 */
namespace GateKeeper.CredentialProviderCommon.Windows{

    public enum GateKeeperStatusIcon
    {
        None = 0,
        Error = 1,
        Info = 2,
        Success = 3
    }

}
