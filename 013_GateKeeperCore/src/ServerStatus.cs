/*
 * Connection states with a server, including pending approval and required reset.
 */
namespace GateKeeper.Core
{
    public enum ServerStatus
    {
        NotConnected = 0,
        AwaitingApproval = 1,
        Connected = 2,
        ResetRequired = 3
    }

}
