namespace GateKeeper.API
{
    /// <summary>
    /// This has the same signature as UnlockDelegate, and handlers receive the affected user.
    /// </summary>
    public delegate void LockDelegate(UserInfo user);
    /// <summary>
    /// Disabled is value zero, so an uninitialized LockMethod means no lock is applied. Keep
    /// Disabled first if members are reordered.
    /// </summary>
    public enum LockMethod
    {
        /// <summary>
        /// No GateKeeper lock method
        /// </summary>
        Disabled,
        /// <summary>
        /// Use Windows to lock the session without logging out the user.
        /// </summary>
        LockSession,
        /// <summary>
        /// Disconnect the remote/ virtual Desktop
        /// </summary>
        DisconnectSession,
        /// <summary>
        /// Use GateKeeper MouseOverlay to block Mouse and Keyboard input
        /// </summary>
        Overlay,
        /// <summary>
        /// Logout user from windows
        /// </summary>
        Logoff
    }
}
