namespace GateKeeper.API
{
    /// <summary>
    /// What the service does when the user's token leaves. Ignore (0) is the service's "no lock".
    /// </summary>
    public enum ProximityLockMethod
    {
        Ignore = 0
    }

    /// <summary>
    /// The current user's settings as the service reports them.
    /// </summary>
    public class GKSettings
    {
        public ProximityLockMethod ProximityLockMethod { get; set; }
    }
}
