/*
 * Builds the HCI command packet that asks for all characteristics on one connection between
 * StartHandle and EndHandle. ToBytes writes the packet type byte, the two-byte opcode and the
 * parameter length, then ConnHandle, StartHandle and EndHandle as two bytes each, ten bytes in
 * all.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
    public class GATT_DiscAllChars : IHCISerializable
    {
        public ushort ConnHandle;
        /// <summary>
        /// The defaults 0x0001..0xFFFF cover every attribute handle.
        /// </summary>
        public ushort StartHandle = 0x01;
        public ushort EndHandle = 0xFFFF;

        #region IHCISerializable Members

        public byte DataLength
        {
            get
            {
                // Three two-byte fields: ConnHandle, StartHandle and EndHandle.
                return 6;
            }
        }

        public HCICmdOpcode OpCodeValue
        {
            get
            {
                return HCICmdOpcode.GATT_DiscAllChars;
            }
        }

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Append((byte)HCIPacketType.Command);
                // BitConverter writes in host order, which is little-endian on common hosts, the
                // order HCI uses.
                stream.Append(BitConverter.GetBytes((ushort)OpCodeValue));
                stream.Append(DataLength);

                stream.Append(BitConverter.GetBytes(ConnHandle));

                stream.Append(BitConverter.GetBytes(StartHandle));
                stream.Append(BitConverter.GetBytes(EndHandle));

                return stream.ToArray();
            }
        }
        #endregion

        public override string ToString()
        {
            return $"GATT_DiscCharsByUUID\n\tConnHandle = {ConnHandle}\n\tStartHandle = {StartHandle}\n\tEndHandle = {EndHandle}";
        }
    }
}
