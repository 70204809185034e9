namespace GateKeeper.Common
{
    /// <summary>
    /// What an application filter matches: a process name that is denied, a folder whose
    /// processes are denied, or a process name that is allowed. The numbers are those of the
    /// Blacklist, BlacklistFolder and Whitelist values that the dock app and the remote service
    /// send; Executable and Location are the names the store's default filters use.
    /// </summary>
    public enum AppFilterType
    {
        Deny = 0,
        Folder = 1,
        Allow = 2,
        Executable = Deny,
        Location = Folder
    }
}
