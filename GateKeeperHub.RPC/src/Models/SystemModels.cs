namespace GateKeeperHub.RPC.Models;

/// <summary>
/// The task-manager view of a computer; the sizes and speeds are display text.
/// </summary>
public class SystemInfo
{
    public string OSManufacturer { get; set; }
    public string OSName { get; set; }
    public string Version { get; set; }
    public string Description { get; set; }
    public string PlatformRole { get; set; }
    public string Uptime { get; set; }
    public string SystemType { get; set; }
    public string SystemManufacturer { get; set; }
    public string SystemModel { get; set; }
    public string SystemName { get; set; }
    public string Processor { get; set; }
    public string SerialNumber { get; set; }
    public string Memory { get; set; }
    public bool IsRebootRequired { get; set; }
}

public class SystemCPU
{
    public string Name { get; set; }
    public string MaxClockSpeed { get; set; }
    public uint NumberOfCores { get; set; }
    public uint NumberOfLogicalProcessors { get; set; }
    public uint NumberOfSockets { get; set; }
    public string L1CacheSize { get; set; }
    public string L2CacheSize { get; set; }
    public string L3CacheSize { get; set; }
    public bool VirtualizationFirmwareEnabled { get; set; }
    public uint NumberOfProcesses { get; set; }
    public uint HandleCount { get; set; }
    public uint ThreadCount { get; set; }
}

public class SystemRAM
{
    public int SlotsTotal { get; set; }
    public int SlotsInUse { get; set; }
    public string Speed { get; set; }
    public ulong TotalBytes { get; set; }
    public string Total { get; set; }
    public string BiosReserved { get; set; }
    public string Available { get; set; }
    public string InUse { get; set; }
    public string Committed { get; set; }
    public string CommitLimit { get; set; }
    public string PagedPool { get; set; }
    public string NonPagedPool { get; set; }
    public string Cached { get; set; }
}

public class RemoteMemoryModule
{
    public string MemoryLocation { get; set; }
    public ulong MemoryCapacityBytes { get; set; }
    public uint MemorySpeed { get; set; }
}

public class SystemStorage
{
    public string DriveLetter { get; set; }
    public string VolumeName { get; set; }
    public uint DriveType { get; set; }
    public ulong Capacity { get; set; }
    public ulong FreeSpace { get; set; }
    public ulong UsedSpace { get; set; }
    public string CapacityString { get; set; }
    public string FreeSpaceString { get; set; }
    public string UsedSpaceString { get; set; }
}
