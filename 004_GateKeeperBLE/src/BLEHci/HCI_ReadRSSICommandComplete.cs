/*
 * Adds the RSSI byte that follows the command-complete fields.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci
{
    class HCI_ReadRSSICommandComplete : HCI_CommandCompleteEvent
    {
        /// <summary>
        /// Signed RSSI value for read RSSI Command (dBm).
        /// </summary>
        public sbyte RSSI { get; set; }
        public int Length { get; private set; }

        public HCI_ReadRSSICommandComplete(byte[]data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(base.Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // base.Length is 9, so RSSI is the tenth byte; 0xC4 (196) minus 256 gives -60
                    // dBm.
                    RSSI = (sbyte)(br.ReadByte() - 256);
                }
            }
            // 10 in total, for use by any further subclass.
            Length = 1 + base.Length;
        }
    }
}
