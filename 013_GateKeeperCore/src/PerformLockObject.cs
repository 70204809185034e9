/*
 * Carries a lock request's button flag and reason text.
 */
namespace GateKeeper.Core
{
    internal class PerformLockObject
    {
        public PerformLockObject() { }

        public bool Button { get; set; }
        public string Reason { get; set; }
    }
}
