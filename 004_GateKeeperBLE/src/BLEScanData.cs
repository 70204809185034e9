using System;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Data Acuired from the advertise data 
    /// </summary>
    public class BLEScanData
    {
        /// <summary>
        /// When it is received
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// the address of sender
        /// </summary>
        public BTAddress Address { get; set; }

        /// <summary>
        /// The signal strength
        /// </summary>
        public int RSSI { get; set; }

        /// <summary>
        /// The name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The manufacturer data
        /// </summary>
        public byte[] ManufacturerData { get; set; }

        /// <summary>
        /// service UUID
        /// </summary>
        public byte[] ServiceUUID { get; set; }

        /// <summary>
        /// Gives a short log line of time, sender address and signal strength only, leaving out the
        /// name and the byte arrays.
        /// </summary>
        public override string ToString()
        {
            // Address is not checked, so a scan record whose Address was never set throws here
            // instead of printing.
            return Time.ToString() + ", " + Address.ToString() + ", " + RSSI.ToString();
        }
    }
}
