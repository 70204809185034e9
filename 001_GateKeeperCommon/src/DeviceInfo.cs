/*
 * Plain data record for one device reading: time, address, battery level and RSSI.
 */
using System;

namespace GateKeeper.Common
{
    public class DeviceInfo
    {
        public DateTime Time { get; set; }
        public String Address { get; set; }
        public Int32 BatteryLevel { get; set; }
	    public Int32 RSSI { get; set; }

        public DeviceInfo() { }
    }
}
