namespace GateKeeper.Common
{
    /// <summary>
    /// Whether the clients reach the service. Each client names the states its own way; names of one
    /// role share a value: the first poll not yet answered (Unknown is 0, so an unset value defaults to
    /// it), the service answering, and the service not answering. Loading, Error and Shutdown are the
    /// main client's own states.
    /// </summary>
    public enum GateKeeperServiceState
    {
        Unknown = 0,
        NotInitialized = Unknown,
        Running = 1,
        Connected = Running,
        OK = Running,
        Available = Running,
        Initialized = Running,
        NotRunning = 2,
        NotResponding = NotRunning,
        NotConnectected = NotRunning,
        Stopped = NotRunning,
        Disconnected = NotRunning,
        NotAvailable = NotRunning,
        Loading = 3,
        Error = 4,
        Shutdown = 5
    }
}
