namespace GateKeeper.API
{
    /// <summary>
    /// Motion is explicitly zero, so an unset MotionType reads as Motion, not Unkown.
    /// </summary>
    public enum MotionType
    {
        /// <summary>
        /// The user is walking away, leave screen locked
        /// </summary>
        Motion = 0,
        Unkown,
        NoMotion
    }
}
