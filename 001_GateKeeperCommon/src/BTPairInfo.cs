/*
 * Plain settable record that pairs a device ID and serial number with a DeviceType.
 */
using System;

namespace GateKeeper.Common
{
    public class BTPairInfo
    {
        public string DeviceID { get; set; }
        public string SerialNumber { get; set; }
        public DeviceType Type { get; set; }
    }
}
