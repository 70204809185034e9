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
        // The names the screens use, by role: the service answers, or it doesn't.
        Connected = Running,
        Available = Running,
        Initialized = Running,
        Disconnected = Stopped,
        NotAvailable = Stopped,
        // Before the first status answer.
        Loading = 3,
        Error = 4,
        Shutdown = 5,
    }
}
