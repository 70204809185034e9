namespace GateKeeper.API
{
    /// <summary>
    /// Defines a shared event argument for Session-changed events
    /// </summary>
    /// <param name="session">The event argument</param>
    public delegate void SessionChangeDelegate(UserSessionEvent session);
}
