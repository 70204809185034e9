/*
 * Three update outcomes with fixed numeric values: Success 0, Updating 1, Failed 2.
 */
namespace GateKeeper.Common.ServerDto
{
    public enum UpdateStatus
    { 
        Success = 0,

        Updating = 1,

        Failed = 2
    }
}
