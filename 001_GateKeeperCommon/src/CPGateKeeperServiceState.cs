namespace GateKeeper.Common {

    /// <summary>
    /// Unknown is zero, so a default or unset state reads as Unknown.
    /// </summary>
    public enum CPGateKeeperServiceState {

        [System.ComponentModel.DataAnnotations.Display(Name = "Unknown")]
        Unknown = 0,

        [System.ComponentModel.DataAnnotations.Display(Name = "Running")]
        Running = 1,

        [System.ComponentModel.DataAnnotations.Display(Name = "Stopped")]
        Stopped = 2,

        // The names the remote provider (015) and the older logon provider use, by role.
        UNKNOWN = Unknown,
        RUNNING = Running,
        AWAKE = Running,
        OK = Running,
        NOT_RUNNING = Stopped,
        NOT_FOUND = Stopped

    }
}
