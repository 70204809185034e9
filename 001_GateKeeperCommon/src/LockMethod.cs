namespace GateKeeper.Common
{
    /// <summary>
    /// How the computer is locked on proximity loss, a button press or inactivity. The numbers
    /// are sent to the hub and the client as ints, in the order of the older API's lock methods
    /// (Disabled, LockSession, DisconnectSession, Overlay, Logoff). LockOnMovement and ForceLock
    /// are the store's defaults and lock the Windows session.
    /// </summary>
    public enum LockMethod
    {
        None = 0,
        Windows = 1,
        Disconnect = 2,
        WindowsScreen = 3,
        Signout = 4,
        Disabled = None,
        LockOnMovement = Windows,
        ForceLock = Windows
    }
}
