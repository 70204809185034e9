namespace GateKeeper.Common
{
    /// <summary>
    /// Whether the logon-screen clients reach the service. Each client names the states its own way;
    /// names of one role share a value: the first poll not yet answered, the service answering, and
    /// the service not answering.
    /// </summary>
    public enum GateKeeperServiceState
    {
        Unknown = 0,
        NotInitialized = Unknown,
        Running = 1,
        Connected = Running,
        OK = Running,
        NotRunning = 2,
        NotResponding = NotRunning,
        NotConnectected = NotRunning
    }
}
