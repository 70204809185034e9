using System;

namespace GateKeeperHub.RPC.Models;

public class Process
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// ProcessId and SessionId are unsigned, as Windows reports them.
    /// </summary>
    public uint ProcessId { get; set; }
    public uint SessionId { get; set; }
}

public class Service
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string State { get; set; }
    public string StartupType { get; set; }
    public string LogOnAs { get; set; }
    public string PathName { get; set; }
    public uint ProcessId { get; set; }
    public bool AcceptPause { get; set; }
    public bool AcceptStop { get; set; }
}

public class ServiceToUninstall
{
    public string ServiceName { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// TaskPending is a separate flag from Success.
    /// </summary>
    public bool TaskPending { get; set; }
}

public class LogonSession
{
    public uint SessionId { get; set; }
    public string Username { get; set; }
    public string Domain { get; set; }
    public string State { get; set; }
    /// <summary>
    /// Nullable, so a session without a logon time can still be listed.
    /// </summary>
    public DateTime? LogonTime { get; set; }
}
