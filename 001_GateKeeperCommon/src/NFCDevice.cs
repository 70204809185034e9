/*
 * Two NFC device records: NFCDevice, with a ToString for display, and NFCDeviceInfoDto, which adds
 * type, serial and registration state; both default DeviceID to empty and LastScanned to
 * DateTime.MinValue.
 */
using System;

namespace GateKeeper.Common
{
    public class NFCDevice
    {
        public string DeviceID { get; set; } = string.Empty;
        public DateTime LastScanned { get; set; } = DateTime.MinValue;
        public override string ToString()
        {
            return $"Scanned: {LastScanned} DeviceID: {DeviceID}";
        }
    }
    public class NFCDeviceInfoDto
    {
        public string DeviceID { get; set; } = string.Empty;
        public DateTime LastScanned { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Defaults to SmartCard when not set.
        /// </summary>
        public DeviceType DeviceType { get; set; } = DeviceType.SmartCard;
        public string Serial { get; set; } = string.Empty;
        public bool Registered { get; set; }
    }
}
