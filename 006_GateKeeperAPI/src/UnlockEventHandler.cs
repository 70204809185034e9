namespace GateKeeper.API
{
    /// <summary>
    /// Defines a shared event argument for Unlock events
    /// </summary>
    public delegate void UnlockDelegate(UserInfo user);
}
