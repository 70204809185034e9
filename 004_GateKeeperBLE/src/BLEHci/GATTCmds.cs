/*
 * Builds byte packets for five GATT client requests and gathers the controller events that answer
 * each one. Each nested class holds its request parameters in settable properties. ToBytes lays
 * them out as a 0x01 byte, a two-byte opcode, a length byte and then the parameters. GetRsp reads
 * events from an EventParser until one marks the end of the reply or eight seconds pass. The
 * classes share no state. GetRsp sends nothing itself and only drains events from the parser it is
 * given, so transmitting the ToBytes output is up to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GateKeeper.BLE.BLEHci.ATTEvents;

namespace GateKeeper.BLE.BLEHci
{
    /// <summary>
    /// GATT commands
    /// </summary>
    static class GATTCmds
    {
        /// <summary>
        /// GATT_DiscCharsByUUID Command
        /// This command is used to discover specific characteristics provided by a
        /// server with a given UUID. This is a “Read By Type
        /// Request” as defined in the ATT specification.
        /// </summary>
        public class GATT_DiscCharsByUUID
        {
            /// <summary>
            /// The opcode written into the packet comes from the public opCodeValue field, so
            /// reassigning that field changes which command ToBytes emits.
            /// </summary>
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            /// <summary>
            /// Fixed parameter size in bytes: connection handle, start handle and end handle at two
            /// bytes each. ToBytes adds the UUID length to this.
            /// </summary>
            public byte dataLength = 6;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GATT_DiscCharsByUUID;

            private ushort _connHandle;
            public ushort connHandle
            {
                get { return _connHandle; }
                set { _connHandle = value; }
            }

            /// The first requested handle number
            private ushort _startHandle = 0x0001;
            /// <summary>
            /// With the 0xFFFF end handle default, this 0x0001 start makes the search cover every
            /// handle unless the caller narrows it.
            /// </summary>
            public ushort startHandle
            {
                get { return _startHandle; }
                set { _startHandle = value; }
            }

            /// The last requested handle number
            private ushort _endHandle = 0xFFFF;
            public ushort endHandle
            {
                get { return _endHandle; }
                set { _endHandle = value; }
            }

            /// <summary>
            /// Starts as a 2-byte array, so a fresh instance passes the length check in ToBytes.
            /// The setter accepts any array, so a wrong length is only caught when ToBytes runs,
            /// and a null array makes that Length read throw.
            /// </summary>
            private byte[] _type = new byte[2];
            public byte[] type
            {
                get { return _type; }
                set
                {
                    _type = value;
                }
            }

            public byte[] ToBytes()
            {
                byte[] data = null;
                // Only 16-bit and 128-bit UUIDs are accepted. Any other length throws before a
                // stream is opened or a byte is written.
                if (type.Length != 2 && type.Length != 16)
                {
                    throw new InvalidOperationException("typeLength must be 2 or 16");
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    // The leading 0x01 is the HCI command packet indicator that precedes the
                    // opcode.
                    ms.Append((byte)0x01);
                    // BitConverter writes the opcode in the host's byte order, which is
                    // little-endian on common desktop and mobile processors.
                    ms.Append(BitConverter.GetBytes((ushort)opCode));
                    // The length byte counts parameters only, not the four header bytes. With a
                    // 2-byte UUID it is 6 + 2 = 8 and the packet is 12 bytes long; with a 16-byte
                    // UUID it is 22 and the packet is 26 bytes.
                    ms.Append((byte)(dataLength + type.Length));
                    ms.Append(BitConverter.GetBytes((ushort)connHandle));
                    ms.Append(BitConverter.GetBytes((ushort)startHandle));
                    ms.Append(BitConverter.GetBytes((ushort)endHandle));
                    // The UUID is the last field, so its variable size shifts nothing after it. It
                    // is written through AppendLittleEndian, not plain Append.
                    ms.AppendLittleEndian(type);
                    data = ms.ToArray();
                }
                return data;
            }


            /// <summary>
            /// Runs the blocking GetRsp through Task.Run, so a caller can await the collected
            /// events instead of blocking its own thread.
            /// </summary>
            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run(() => GetRsp(ep2));
            }

            /// <summary>
            /// Collects every event read from ep2, related or not, until a reply closes the
            /// procedure. The caller gets the whole list and has to pick out the ATT replies
            /// itself.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                var cts = new System.Threading.CancellationTokenSource();
                bool hcienough = false;
                var hciRsps = new List<HCIEvent>();
                // One eight-second budget covers the whole loop, not each event, so a long run of
                // partial replies all shares the same deadline.
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                while (!hcienough)
                {
                    var hcimsg = ep2.GetEvent(cts.Token);
                    // A null event ends the wait early. The list is then returned without a
                    // closing reply, so callers cannot assume its last entry ends the procedure.
                    if (hcimsg == null)
                    {
                        break;
                    }
                    // The event is stored before it is classified, so when the loop ends normally
                    // the closing reply is the last entry in the list.
                    hciRsps.Add(hcimsg);
                    if (hcimsg.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                    {
                        // Only HCI_LE_ExtEvent events are decoded for their ATT opcode. Events
                        // with any other code are kept but never end the loop.
                        var opcode = new HCI_LE_ExtEvent(hcimsg._data).Event;
                        //End of response
                        if (opcode == HCIEvtOpCode.ATT_ReadByTypeRsp &&
                        new ATT_ReadByTypeRsp(hcimsg._data).Status == HCI_StatusCodes.bleProcedureComplete)
                        {
                            // Discovery can return several ATT_ReadByTypeRsp events. Only one
                            // whose status is bleProcedureComplete closes the wait; earlier ones
                            // with other statuses are collected and the loop goes on.
                            hcienough = true;
                        }
                        if (opcode == HCIEvtOpCode.ATT_ErrorRsp)
                        {
                            // An ATT_ErrorRsp ends the wait no matter how many results came before
                            // it.
                            hcienough = true;
                        }
                    }
                }
                return hciRsps;
            }
        }
        /// <summary>
        /// GATT_ReadCharValue Command
        /// This command is used to read a Characteristic Value from a server given its
        /// handle. This is a “Read Request” as defined in the ATT specification.
        /// </summary>
        public class GATT_ReadCharValue
        {
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            /// <summary>
            /// The parameters are the connection handle and the attribute handle, two bytes each,
            /// with no variable part. So the length byte stays 4 and the packet is 8 bytes.
            /// </summary>
            public byte dataLength = 4;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GATT_ReadCharValue;

            private ushort _connHandle;
            public ushort connHandle
            {
                get { return _connHandle; }
                set { _connHandle = value; }
            }

            /// <summary>
            /// Defaults to handle 0x0001 when the caller sets none.
            /// </summary>
            private ushort _handle = 0x0001;
            public ushort handle
            {
                get { return _handle; }
                set { _handle = value; }
            }

            public byte[] ToBytes()
            {
                byte[] data = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Append((byte)0x01);
                    ms.Append(BitConverter.GetBytes((ushort)opCode));
                    ms.Append(dataLength);
                    ms.Append(BitConverter.GetBytes((ushort)connHandle));
                    ms.Append(BitConverter.GetBytes((ushort)handle));
                    data = ms.ToArray();
                }
                return data;
            }


            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run(() => GetRsp(ep2));
            }
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                var cts = new System.Threading.CancellationTokenSource();
                bool hcienough = false;
                var hciRsps = new List<HCIEvent>();
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                while (!hcienough)
                {
                    var hcimsg = ep2.GetEvent(cts.Token);
                    if (hcimsg == null)
                    {
                        break;
                    }
                    hciRsps.Add(hcimsg);
                    if (hcimsg.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                    {
                        var opcode = new HCI_LE_ExtEvent(hcimsg._data).Event;
                        //End of response
                        if (opcode == HCIEvtOpCode.ATT_ReadRsp)
                        {
                            // A single read needs one reply, so the first ATT_ReadRsp ends the
                            // wait with no status check.
                            hcienough = true;
                        }
                        if (opcode == HCIEvtOpCode.ATT_ErrorRsp)
                        {
                            hcienough = true;
                        }
                    }
                }
                return hciRsps;
            }
        }

        /// <summary>
        /// GATT_ReadUsingCharUUID Command
        /// This command is used to read Characteristics Values from a server when the
        /// client only knows the characteristic UUID and does not know the handles of the
        /// characteristics. This is a “Read By Type Request” as defined in the ATT
        /// specification.
        /// </summary>
        public class GATT_ReadUsingCharUUID
        {
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            public byte dataLength = 6;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GATT_ReadUsingCharUUID;
            private ushort _connHandle;
            public ushort connHandle
            {
                get { return _connHandle; }
                set { _connHandle = value; }
            }

            private ushort _startHandle = 0x0001;
            public ushort startHandle
            {
                get { return _startHandle; }
                set { _startHandle = value; }
            }

            private ushort _endHandle = 0xFFFF;
            public ushort endHandle
            {
                get { return _endHandle; }
                set { _endHandle = value; }

            }
            private byte[] _type = new byte[2];
            public byte[] type
            {
                get { return _type; }
                set
                {
                    _type = value;
                }
            }

            /// <summary>
            /// Builds the same layout as GATT_DiscCharsByUUID.ToBytes, with only the opcode
            /// differing. For example, a 16-bit UUID again gives a length byte of 8 and a 12-byte
            /// packet.
            /// </summary>
            public byte[] ToBytes()
            {
                byte[] data = null;
                if (type.Length != 2 && type.Length != 16)
                {
                    throw new InvalidOperationException("typeLength must be 2 or 16");
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Append((byte)0x01);
                    ms.Append(BitConverter.GetBytes((ushort)opCode));
                    ms.Append((byte)(dataLength + type.Length));
                    ms.Append(BitConverter.GetBytes((ushort)connHandle));
                    ms.Append(BitConverter.GetBytes((ushort)startHandle));
                    ms.Append(BitConverter.GetBytes((ushort)endHandle));
                    ms.AppendLittleEndian(type);
                    data = ms.ToArray();
                }
                return data;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run(() => GetRsp(ep2));
            }

            /// <summary>
            /// Same collection loop as the discovery command, with one extra stop condition.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                var cts = new System.Threading.CancellationTokenSource();
                bool hcienough = false;
                var hciRsps = new List<HCIEvent>();
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                while (!hcienough)
                {
                    var hcimsg = ep2.GetEvent(cts.Token);
                    if (hcimsg == null)
                    {
                        break;
                    }
                    hciRsps.Add(hcimsg);
                    if (hcimsg.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                    {
                        var opcode = new HCI_LE_ExtEvent(hcimsg._data).Event;
                        //End of response
                        if (opcode == HCIEvtOpCode.ATT_ReadByTypeRsp &&
                            new ATT_ReadByTypeRsp(hcimsg._data).Status == HCI_StatusCodes.bleProcedureComplete)
                        {
                            hcienough = true;
                        }
                        if (opcode == HCIEvtOpCode.ATT_ErrorRsp)
                        {
                            hcienough = true;
                        }
                        // A GAP_TerminateLink event also ends this wait, so it does not run to the
                        // eight-second deadline after that event arrives.
                        if (opcode == HCIEvtOpCode.GAP_TerminateLink)
                        {
                            hcienough = true;
                        }
                    }
                }
                return hciRsps;
            }
        }
        /// <summary>
        /// GATT_WriteCharValue Command
        /// This command is used to write a Characteristic Value to a server, which is
        /// identified by its handle. The command generates an “ATT Write Response”
        /// as defined in the ATT specification.
        /// </summary>
        public class GATT_WriteCharValue
        {
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            /// <summary>
            /// Four fixed bytes cover the two handles. ToBytes adds the value length to this.
            /// </summary>
            public byte dataLength = 4;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GATT_WriteCharValue;

            private ushort _connHandle;
            public ushort connHandle
            {
                get { return _connHandle; }
                set { _connHandle = value; }
            }

            private ushort _handle;
            public ushort handle
            {
                get { return _handle; }
                set { _handle = value; }
            }

            /// <summary>
            /// Starts null, so value must be assigned before ToBytes, whose value.Length read would
            /// otherwise throw.
            /// </summary>
            private byte[] _value = null;
            public byte[] value
            {
                get { return _value; }
                set
                {
                    _value = value;
                }
            }

            public byte[] ToBytes()
            {
                byte[] data = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Append((byte)0x01);
                    ms.Append(BitConverter.GetBytes((ushort)opCode));
                    // The sum is cast to byte, so the length field matches the real parameter size
                    // only while value is at most 251 bytes. For example, a 20-byte value gives 4
                    // + 20 = 24.
                    ms.Append((byte)(dataLength + value.Length));
                    ms.Append(BitConverter.GetBytes((ushort)connHandle));
                    ms.Append(BitConverter.GetBytes((ushort)handle));
                    // The value bytes go through plain Append, unlike the UUID and long-write
                    // fields, which use AppendLittleEndian.
                    ms.Append(value);
                    data = ms.ToArray();
                }
                return data;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run(() => GetRsp(ep2));
            }

            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                var cts = new System.Threading.CancellationTokenSource();
                bool hcienough = false;
                var hciRsps = new List<HCIEvent>();
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                while (!hcienough)
                {
                    var hcimsg = ep2.GetEvent(cts.Token);
                    if (hcimsg == null)
                    {
                        break;
                    }
                    hciRsps.Add(hcimsg);
                    if (hcimsg.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                    {
                        var opcode = new HCI_LE_ExtEvent(hcimsg._data).Event;
                        //End of response
                        if (opcode == HCIEvtOpCode.ATT_WriteRsp)
                        {
                            // A single write is closed by its one ATT_WriteRsp.
                            hcienough = true;
                        }
                        if (opcode == HCIEvtOpCode.ATT_ErrorRsp)
                        {
                            hcienough = true;
                        }
                    }
                }
                return hciRsps;
            }
        }
        /// <summary>
        /// GATT_WriteLong Command
        /// This command is used to write a long Characteristic Value to a server. The
        /// command generates a sequence of “ATT Prepare Write Request” followed
        /// by a “ATT Execute Write Request” as defined in the ATT specification.
        /// </summary>
        public class GATT_WriteLong
        {
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            /// <summary>
            /// Six fixed bytes: connection handle, attribute handle and offset at two bytes each.
            /// </summary>
            public byte dataLength = 6;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GATT_WriteLong;

            private ushort _connHandle;
            public ushort connHandle
            {
                get { return _connHandle; }
                set { _connHandle = value; }
            }

            private ushort _handle;
            public ushort handle
            {
                get { return _handle; }
                set { _handle = value; }
            }

            private ushort _offset;
            public ushort offset
            {
                get { return _offset; }
                set { _offset = value; }
            }

            /// <summary>
            /// Has no default, so like GATT_WriteCharValue.value it must be set before ToBytes
            /// reads its Length.
            /// </summary>
            private byte[] _value;
            public byte[] value
            {
                get { return _value; }
                set { _value = value; }
            }

            public byte[] ToBytes()
            {
                byte[] data = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Append((byte)0x01);
                    ms.Append(BitConverter.GetBytes((ushort)opCode));
                    // The same byte cast as the single write applies. With six fixed bytes, the
                    // field holds the true size for values up to 249 bytes; for example, a 40-byte
                    // value gives 46.
                    ms.Append((byte)(dataLength + value.Length));
                    ms.Append(BitConverter.GetBytes((ushort)connHandle));
                    ms.Append(BitConverter.GetBytes((ushort)handle));
                    ms.Append(BitConverter.GetBytes((ushort)offset));
                    ms.AppendLittleEndian(value);
                    data = ms.ToArray();
                }
                return data;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run(() => GetRsp(ep2));
            }

            /// <summary>
            /// Ends on the first ATT_WriteRsp, ATT_ErrorRsp or ATT_ExecuteWriteRsp, whichever comes
            /// first. Any other events are only collected.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                var cts = new System.Threading.CancellationTokenSource();
                bool hcienough = false;
                var hciRsps = new List<HCIEvent>();
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                while (!hcienough)
                {
                    var hcimsg = ep2.GetEvent(cts.Token);
                    if (hcimsg == null)
                    {
                        break;
                    }
                    hciRsps.Add(hcimsg);
                    if (hcimsg.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                    {
                        var opcode = new HCI_LE_ExtEvent(hcimsg._data).Event;
                        //End of response
                        if (opcode == HCIEvtOpCode.ATT_WriteRsp)
                        {
                            hcienough = true;
                        }
                        if (opcode == HCIEvtOpCode.ATT_ErrorRsp)
                        {
                            hcienough = true;
                        }
                        // The execute-write reply also ends the
                        // wait, so the list runs through every prepared chunk to the final reply.
                        if (opcode == HCIEvtOpCode.ATT_ExecuteWriteRsp)
                        {
                            hcienough = true;
                        }
                    }
                }
                return hciRsps;
            }
        }
    }
}
