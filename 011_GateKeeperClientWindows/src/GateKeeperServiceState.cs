namespace GateKeeper.Client.Windows
{
    /// <summary>
    /// Unknown is 0, so an unset value defaults to it.
    /// </summary>
    public enum GateKeeperServiceState
    {
        Unknown = 0,
        Running = 1,
        Stopped = 2,
    }
}
