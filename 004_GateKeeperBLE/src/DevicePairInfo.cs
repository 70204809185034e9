using GateKeeper.Common;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Pairinfo with device
    /// </summary>
    public struct DevicePairInfo
    {
        /// <summary>
        /// device id
        /// </summary>
        public readonly string DeviceID;

        /// <summary>
        /// Device type
        /// </summary>
        public readonly DeviceType DeviceType;

        /// <summary>
        /// Signal strength
        /// </summary>
        public readonly int RSSI;

        /// <summary>
        /// Serial number
        /// </summary>
        public readonly string Serial;

        /// <summary>
        /// All fields are readonly, so a pair record cannot change once built; a different reading
        /// or serial means making a new value.
        /// </summary>
        public DevicePairInfo(string deviceID, DeviceType deviceType, int rssi, string serial)
        {
            // The constructor stores the arguments as given, so a null device ID or serial is kept
            // as null.
            this.DeviceID = deviceID;
            this.DeviceType = deviceType;
            this.RSSI = rssi;
            this.Serial = serial;
        }
    }
}
