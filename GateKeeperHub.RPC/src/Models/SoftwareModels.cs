using System;

namespace GateKeeperHub.RPC.Models;

/// <summary>
/// An installed program, as listed under the registry's Uninstall keys.
/// </summary>
public class Application
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Publisher { get; set; }
    public string InstallDate { get; set; }
    public string UninstallString { get; set; }
}

/// <summary>
/// An installed Windows update (hotfix).
/// </summary>
public class Update
{
    public string HotFixId { get; set; }
    public string Description { get; set; }
    public string InstalledOn { get; set; }
    public string InstalledBy { get; set; }
}

/// <summary>
/// One install or uninstall that the hub asks for, and its progress: InstallerPath (a local path
/// or an http(s) address of an .msi or .exe) and Arguments for an install, UninstallString for an
/// uninstall.
/// </summary>
public class Installation
{
    public string Name { get; set; }
    public string InstallerPath { get; set; }
    public string Arguments { get; set; }
    public string UninstallString { get; set; }
    public string Message { get; set; }
    public bool Success { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
