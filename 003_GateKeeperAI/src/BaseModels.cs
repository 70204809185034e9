/*
 * Two enums: one for a lock decision, one for a motion reading.
 */
namespace GateKeeper.AI
{
    /// <summary>
    /// The default value is Lock, not None, because Lock is listed first.
    /// </summary>
    public enum DecisionType 
    {
        Lock,
        None,
        Unlock
    }

    public enum MotionType
    {
        Motion,
        Unkown,
        NoMotion
    }
}
