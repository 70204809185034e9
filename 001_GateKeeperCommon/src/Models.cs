using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// An application filter entry: a process name or folder and whether it is allowed.
    /// </summary>
    public class Applications
    {
        public Guid ID { get; set; }
        public string Value { get; set; }
        public AppFilterType Type { get; set; }

        public override string ToString()
        {
            return $"Value = {Value} Type = {Type}";
        }
    }

    /// <summary>
    /// A message the service shows the user.
    /// </summary>
    public class Notification
    {
        public string Message { get; set; }
        public DateTime Time { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// The service's version, token count and hub state.
    /// </summary>
    public class ClientStatus
    {
        public Version Version { get; set; }
        public string VersionAsString { get; set; }
        public int BLECount { get; set; }
        public int FPCount { get; set; }
        public ServerStatus ServerStatus { get; set; }
        public DateTime ServerSync { get; set; }
        public DateTime NextServerSync { get; set; }
        public string ServerURL { get; set; }
        public int SCCount { get; set; }
        public string ComputerName { get; set; }
    }

    /// <summary>
    /// A device that can unlock again without a PIN shortly after a lock.
    /// </summary>
    public class QuickUnlockObject
    {
        public string DeviceIdentifier { get; set; }
        public DateTime LastLockTime { get; set; }
    }

    /// <summary>
    /// A key's decision changed.
    /// </summary>
    public class DecisionChangedEvents
    {
        public DateTime Time { get; set; }
        public string DeviceAddress { get; set; }
        public DecisionType NewDecision { get; set; }
    }

    /// <summary>
    /// A decision arrived for the connected user.
    /// </summary>
    public class DecisionArrivedEvents
    {
        public DateTime Time { get; set; }
        public DecisionType Decision { get; set; }
    }

    /// <summary>
    /// The data stored with a logged event.
    /// </summary>
    public class LogDataObject
    {
        public string Message { get; set; }
    }
}
