using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci.ATTEvents;

namespace GateKeeper.BLE.BLEHci.ATTEvents
{
    internal class ATT_ReadByTypeRsp : HCI_LE_ExtEvent
    {
        public UInt16 ConnHandle { get; set; }
        public Byte PduLen { get; set; }
        public new Byte Length { get; set; }
        public UInt16 Handle { get; set; }
        public Byte[] Data { get; set; }
        public List<Tuple<UInt16, Byte[]>> Values { get; set; }

        public ATT_ReadByTypeRsp(Byte[] data) : base(data)
        {
            // The parent constructor decodes the event header first, and its Length is how many
            // leading bytes to skip before the reply body starts.
            using (MemoryStream stream = new MemoryStream(data.Skip(base.Length).ToArray()))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    ConnHandle = reader.ReadUInt16();
                    PduLen = reader.ReadByte();
                    if (PduLen > 0)
                    {
                        Length = reader.ReadByte();
                        Handle = reader.ReadUInt16();
                        // Length includes the 2-byte handle, so Data gets Length-2 bytes; if
                        // PduLen is 0, Handle, Length, Data and Values stay unset and Data is null.
                        Data = reader.ReadBytes(Length-2);
                        // Handle and Data are the first pair; Values holds every pair in the
                        // reply, PduLen / Length of them.
                        Values = new List<Tuple<UInt16, Byte[]>> { Tuple.Create(Handle, Data) };
                        for (int i = 1; i < PduLen / Length; i++)
                            Values.Add(Tuple.Create(reader.ReadUInt16(), reader.ReadBytes(Length - 2)));
                    }
                }
            }
        }      
    }
}
