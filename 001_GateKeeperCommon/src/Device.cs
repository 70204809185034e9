using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// A user's registered device as the clients see it.
    /// </summary>
    public class Device
    {
        public Guid ID { get; set; }
        public string DeviceID { get; set; }
        public string SerialNumber { get; set; }
        public DeviceType Type { get; set; }
        public int Battery { get; set; }
        public int FirmwareVersion { get; set; }
        public bool Secured { get; set; }
        public DateTime PINExpireTime { get; set; }
        public DateTime PINResetTime { get; set; }
    }
}
