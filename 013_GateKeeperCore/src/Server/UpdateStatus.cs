/*
 * Outcome states of an update: succeeded, in progress, or failed.
 */
namespace GateKeeper.Core.Server
{
    public enum UpdateStatus
    {
        Success = 0,
        Updating = 1,
        Failed = 2
    }
}
