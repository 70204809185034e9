/*
 * Builds vendor GAP command packets for an HCI link and gathers the events that answer them. Each
 * nested class holds one command's parameters as properties, and ToBytes writes a packet of
 * packet-type byte, two-byte opcode, parameter length byte and then the parameters in a fixed
 * order. GetRsp reads events from an EventParser under one 8-second deadline and keeps every event
 * it gets, including unrelated ones. It stops when a command-specific ending event arrives or the
 * parser returns null. GetRspAsync runs the same wait on the thread pool. The classes share no
 * state, and each instance serializes only its own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci
{
    /// <summary>
    /// Static container only: the nested command classes are instantiated on their own, and their
    /// instances do not see one another.
    /// </summary>
    static class GAPCmds
    {

        //Command - Not an event
        //Event - GAP_DeviceInitDone
        //Event - CommandStatus
        public class GAP_DeviceInit
        {
              
            public String cmdName = "GAP_DeviceInit";       
            /// <summary>
            /// Counts only the fixed-size parameters: role (1), max scan responses (1) and sign
            /// counter (4). ToBytes adds the two key sizes, so the length byte it writes is 6 + 16
            /// + 16 = 38.
            /// </summary>
            public Byte dataLength = 6;
            /// <summary>
            /// Public and writable; opCode returns this field, so reassigning it changes the opcode
            /// that ToBytes writes.
            /// </summary>
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GAP_DeviceInit;
            /// <summary>
            /// These System.ComponentModel attributes only describe the property to designers such
            /// as a property grid. They play no part in serialization.
            /// </summary>
            [Description("GAP_DeviceInit")]
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            //Profile Role (1 Byte) - Bit Mask - GAP profile role
            public const byte irkSize = 16;
            public const byte csrkSize = 16;
            /// <summary>
            /// The field initializers set the real starting values. A DefaultValue attribute does
            /// not assign anything, so when a default changes, the initializer and its attribute
            /// must be edited together.
            /// </summary>
            private GAP_Profile _profileRole = GAP_Profile.Central;
            private Byte _maxScanResponses = 3;
            /// <summary>
            /// The setters accept arrays of any length. Size is checked only in ToBytes, which
            /// throws unless each key is exactly 16 bytes.
            /// </summary>
            private Byte[] _irk = new Byte[16];
            private Byte[] _csrk = new Byte[16];
            /// <summary>
            /// DefaultValue needs a compile-time constant, so the counter's default is given as a
            /// string that is converted to UInt32. It must stay equal to the 1 in _signCounter.
            /// </summary>
            private const String _signCounter_default = "1";
            private UInt32 _signCounter = 1;

            [Description("Profile Role (1 Byte) - Bit Mask - GAP profile role")]
            [DefaultValue(GAP_Profile.Central)]
            [Category("ProfileRole")]
            public GAP_Profile profileRole
            {
                get
                {
                    return _profileRole;
                }
                set
                {
                    _profileRole = value;
                }
            }

            [Description("Max Scan Responses (1 Byte) - The maximun can responses we can receive during a device discovery.")]
            [DefaultValue((Byte)3)]
            public Byte maxScanResponses
            {
                get
                {
                    return _maxScanResponses;
                }
                set
                {
                    _maxScanResponses = value;
                }
            }

            [Description("IRK (16 Bytes) - Identify Resolving Key - 0 if generate the key ")]
            public Byte[] irk
            {
                get
                {
                    return _irk;
                }
                set
                {
                    _irk = value;
                }
            }

            [Description("CSRK (16 Bytes) - Connection Signature Resolving Key - 0 if generate the key ")]
            public Byte[] csrk
            {
                get
                {
                    return _csrk;
                }
                set
                {
                    _csrk = value;
                }
            }

            [Description("Signature Counter (4 Bytes) - 32 bit Signature Counter")]
            [DefaultValue(typeof(UInt32), _signCounter_default)]
            public UInt32 signCounter
            {
                get
                {
                    return _signCounter;
                }
                set
                {
                    _signCounter = value;
                }
            }

            /// <summary>
            /// Example with defaults: 1 type byte + 2 opcode bytes + 1 length byte (38) + 1 role +
            /// 1 max scan + 16 IRK + 16 CSRK + 4 counter gives a 42-byte array. A null key throws
            /// NullReferenceException at the Length check, before anything is written.
            /// </summary>
            public Byte[] ToBytes()
            {
                Byte[] data = null;

                // Just to validate the data
                if (irk.Length != irkSize)
                {
                    throw new InvalidOperationException("irkSize doesn't match irkLength");
                }

                if (csrk.Length != csrkSize)
                {
                    throw new InvalidOperationException("csrkSize doesn't match csrkLength");
                }

                // Create the Hci message
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                {
                    memStream.Append((Byte)HCIPktType.Command);
                    // BitConverter uses the host's byte order. On little-endian machines the
                    // opcode's low byte is written first.
                    memStream.Append(BitConverter.GetBytes((UInt16)opCode));
                    // The dataLength field is written together with the key sizes here. If a field
                    // is added to the payload, dataLength must grow with it or the length byte
                    // will be wrong.
                    memStream.Append((Byte)(dataLength+irkSize+csrkSize));
                    memStream.Append((Byte)profileRole);
                    memStream.Append((Byte)maxScanResponses);
                    // Both keys go through AppendLittleEndian, not Append, so their byte order on
                    // the wire depends on that helper rather than on the array order.
                    memStream.AppendLittleEndian((Byte[])irk);
                    memStream.AppendLittleEndian((Byte[])csrk);
                    // The counter fills four bytes in host order, the last field of the payload.
                    memStream.Append(BitConverter.GetBytes((UInt32)signCounter));
                    data = memStream.ToArray();
                }
                return data;
            }

            /// <summary>
            /// The 8-second deadline starts here and covers the whole loop, not each single event.
            /// The GAP_DeviceInitDone event is added to the list before the loop ends, so it is
            /// always the last entry when found. If the parser returns null first, the events
            /// gathered so far are returned without it.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                bool bDone = false;
                List<HCIEvent> hciEvents = new List<HCIEvent>();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

                while(bDone==false)
                {
                    HCIEvent hciEvent = ep2.GetEvent(cancellationTokenSource.Token);
                    if (hciEvent == null)
                        break;
                    hciEvents.Add(hciEvent);
                    // Only vendor extension events can end the wait. Their payload is parsed again
                    // as HCI_LE_ExtEvent just to read the vendor event code, so standard HCI
                    // events are kept but skipped.
                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_DeviceInitDone)
                    {
                        bDone = true;
                    }
                }
                return hciEvents;
            }

            /// <summary>
            /// Returns the same list as GetRsp, but the blocking wait runs on a thread-pool thread.
            /// </summary>
            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run<List<HCIEvent>>(() => { return GetRsp(ep2); });
            }
        }


        //Command - Not an event
        //Event - CommandStatus
        public class GAP_SetParam
        {
          
            public String cmdName = "GAP_SetParam";
            /// <summary>
            /// One byte for the parameter id plus two for its value.
            /// </summary>
            public Byte dataLength = 3;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GAP_SetParam;

            [Description("GAP_SetParam")]
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

    
            private GAP_ParamId _paramId = GAP_ParamId.TGAP_SM_TIMEOUT;
            private UInt16 _paramValue = 1; //Must be > 0

            [Description("Parameter ID (1 Byte) - GAP parameter id")]
            [DefaultValue(GAP_ParamId.TGAP_SM_TIMEOUT)]
            public GAP_ParamId paramId
            {
                get
                {
                    return _paramId;
                }
                set
                {
                    _paramId = value;
                }
            }

            [Description("Parameter value (2 Bytes)")]
            public UInt16 paramValue
            {
                get
                {
                    return _paramValue;
                }
                set
                {
                    _paramValue = value;
                }
            }


            /// <summary>
            /// With defaults the packet is 7 bytes: type, opcode (2), length 3, parameter id, then
            /// the value in host byte order, low byte first on little-endian machines.
            /// </summary>
            public Byte[] ToBytes()
            {
                Byte[] data = null;

                // Create the Hci message
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                {
                    memStream.Append((Byte)HCIPktType.Command);
                    memStream.Append(BitConverter.GetBytes((UInt16)opCode));
                    memStream.Append((Byte)dataLength);
                    memStream.Append((Byte)paramId);
                    memStream.Append(BitConverter.GetBytes((UInt16)paramValue));
                    data = memStream.ToArray();
                }

                return data;
            }

            /// <summary>
            /// Ends only on an extension command status whose OpCode is GAP_SetParam, whatever its
            /// Status. Statuses echoing other commands stay in the list and the wait goes on.
            /// Success or failure has to be read from the returned events.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                bool bDone = false;
                List<HCIEvent> hciEvents = new List<HCIEvent>();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

                while (bDone == false)
                {
                    HCIEvent hciEvent = ep2.GetEvent(cancellationTokenSource.Token);
                    if (hciEvent == null)
                        break;
                    hciEvents.Add(hciEvent);
                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus)
                    {
                        GAP_HCI_ExtentionCommandStatus extCmdStatus = new GAP_HCI_ExtentionCommandStatus(hciEvent._data);
                        if (extCmdStatus.OpCode == HCICmdOpcode.GAP_SetParam)
                        {
                            bDone = true;
                        }
                    }
                }
                return hciEvents;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run<List<HCIEvent>>(() => { return GetRsp(ep2); });
            }
        }

        

        //Command - Not an Event
        //Event - Command Status
        //Event - GapDeviceInitiDone
        //Event - GAP_DeviceInformation
        public class GAP_DeviceDiscoveryRequest
        {
 
            public String cmdName = "GAP_DeviceDiscoveryRequest";
            /// <summary>
            /// Mode, active scan and white list flags, one byte each.
            /// </summary>
            public Byte dataLength = 3;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GAP_DeviceDiscoveryRequest;

            [Description("GAP_DeviceDiscoveryRequest")]
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            //Mode (1 Byte) - Discovery Mode

            private GAP_DiscoveryMode _mode = GAP_DiscoveryMode.All;
            private GAP_EnableDisable _activeScan = GAP_EnableDisable.Enable;
            /// <summary>
            /// Has no initializer, so it starts as the enum's zero value, not as whatever its
            /// DefaultValue attribute names.
            /// </summary>
            private GAP_EnableDisable _whiteList;

            [Description("Mode (1 Byte) - Discovery Mode")]
            [DefaultValue(GAP_DiscoveryMode.All)]
            [Category("Mode")]
            public GAP_DiscoveryMode mode
            {
                get
                {
                    return _mode;
                }
                set
                {
                    _mode = value;
                }
            }

            [Description("Active scan (1 Byte) - Active scan Enable/Disable")]
            [DefaultValue(GAP_EnableDisable.Enable)]
            [Category("Active Scan")]
            public GAP_EnableDisable activeScan
            {
                get
                {
                    return _activeScan;
                }
                set
                {
                    _activeScan = value;
                }
            }

            [Description("White List (1 byte) - White List Enable/Disable - Enabled to only allow advertisements from devices in the white list.")]
            [DefaultValue(GAP_EnableDisable.Disable)]
            [Category("White List")]
            public GAP_EnableDisable whiteList
            {
                get
                {
                    return _whiteList;
                }
                set
                {
                    _whiteList = value;
                }
            }


            /// <summary>
            /// Packet is 7 bytes: type, opcode (2), length 3, then mode, active scan and white list
            /// as single bytes.
            /// </summary>
            public Byte[] ToBytes()
            {
                Byte[] data = null;

                // Create the Hci message
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                {
                    memStream.Append((Byte)HCIPktType.Command);
                    memStream.Append(BitConverter.GetBytes((UInt16)opCode));
                    memStream.Append((Byte)dataLength);
                    memStream.Append((Byte)mode);
                    memStream.Append((Byte)activeScan);
                    memStream.Append((Byte)whiteList);
                    data = memStream.ToArray();
                }

                return data;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run<List<HCIEvent>>(() => { return GetRsp(ep2); });
            }

            /// <summary>
            /// Device information events that arrive during discovery are kept in the list. The
            /// wait ends once GAP_DeviceDiscoveryDone has been added. The same 8-second deadline
            /// bounds the whole discovery, so a longer scan ends by the parser returning null.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                bool bDone = false;
                List<HCIEvent> hciEvents = new List<HCIEvent>();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

                while (bDone == false)
                {
                    HCIEvent hciEvent = ep2.GetEvent(cancellationTokenSource.Token);
                    if (hciEvent == null)
                        break;
                    hciEvents.Add(hciEvent);
                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_DeviceDiscoveryDone)
                    {
                        bDone = true;
                    }
                }
                return hciEvents;
            }
        }




        //Command - Not an Event
        //Event - Command Status
        public class GAP_DeviceDiscoveryCancel
        {
            public String cmdName = "GAP_DeviceDiscoveryCancel";
            /// <summary>
            /// Left at zero because the cancel command has no parameters. ToBytes then gives a
            /// 4-byte packet: type, opcode (2) and a zero length byte.
            /// </summary>
            public Byte dataLength;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GAP_DeviceDiscoveryCancel;

            [Description("GAP_DeviceDiscoveryCancel - Cancel the current device discovery")]
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            public Byte[] ToBytes()
            {
                Byte[] data = null;

                // Create the Hci message
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                {
                    memStream.Append((Byte)HCIPktType.Command);
                    memStream.Append(BitConverter.GetBytes((UInt16)opCode));
                    memStream.Append((Byte)dataLength);
                    data = memStream.ToArray();
                }
                return data;
            }

            /// <summary>
            /// Ends on the first extension command status of any opcode. A status for another
            /// command still in flight can end this wait early.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                bool bDone = false;
                List<HCIEvent> hciEvents = new List<HCIEvent>();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

                while (bDone == false)
                {
                    HCIEvent hciEvent = ep2.GetEvent(cancellationTokenSource.Token);
                    if (hciEvent == null)
                        break;
                    hciEvents.Add(hciEvent);
                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus) 
                    {
                        bDone = true;
                    }
                }
                return hciEvents;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run<List<HCIEvent>>(() => { return GetRsp(ep2); });
            }
        }

        

        //Command - Not an Event
        //Event - GAP_HCI_ExtentionCommandStatus - Success/Failed - The process has started
        //Event - GAP_EstablishLink - when a connection completes.
        //Event - GAP_TerminateLink when connection is lost.
        public class GAP_EstablishLinkRequest
        {
            public String cmdName = "GAP_EstablishLinkRequest";
            /// <summary>
            /// High duty cycle, white list and peer address type (one byte each) plus the 6-byte
            /// peer address: 1 + 1 + 1 + 6 = 9.
            /// </summary>
            public Byte dataLength = 9;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GAP_EstablishLinkRequest;
            /// <summary>
            /// These three fields have no initializers, so they start as their enums' zero values.
            /// The DefaultValue attributes below do not set them.
            /// </summary>
            private GAP_EnableDisable _highDutyCycle;
            private GAP_EnableDisable _whiteList;
            private GAP_AddrType _addrTypePeer;
            /// <summary>
            /// ToBytes checks against the literal 6, so this constant and that check must change
            /// together.
            /// </summary>
            public const byte peerAddrSize = 6;
            private Byte[] _peerAddr = new Byte[6];

            [Description("GAP_EstablishLinkRequest")]
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            [Description("High Duty Cycle (1 Byte) - A Central Device may use high duty cycle scan parameters in order to achieve low latency connection time with a Peripheral device using Directed Link Establishment.")]
            [DefaultValue(GAP_EnableDisable.Disable)]
            public GAP_EnableDisable highDutyCycle
            {
                get
                {
                    return _highDutyCycle;
                }
                set
                {
                    _highDutyCycle = value;
                }
            }

            [Description("White List (1 Byte)")]
            [DefaultValue(GAP_EnableDisable.Disable)]
            public GAP_EnableDisable whiteList
            {
                get
                {
                    return _whiteList;
                }
                set
                {
                    _whiteList = value;
                }
            }

            [Description("Addr Type (1 Byte) - Address type")]
            [DefaultValue(GAP_AddrType.Public)]
            public GAP_AddrType addrTypePeer
            {
                get
                {
                    return _addrTypePeer;
                }
                set
                {
                    _addrTypePeer = value;
                }
            }

            [Description("Peer's Address (6 Bytes) - BDA of the peer")]
            public Byte[] peerAddr
            {
                get
                {
                    return _peerAddr;
                }
                set
                {
                    _peerAddr = value;
                }
            }

            /// <summary>
            /// Packet is 13 bytes: type, opcode (2), length 9, three flag bytes, then the 6-byte
            /// address. Any other address length throws before writing, and a null address throws
            /// NullReferenceException.
            /// </summary>
            public Byte[] ToBytes()
            {
                Byte[] data = null;

                // Just to validate the data
                if (peerAddr.Length != 6)
                {
                    throw new InvalidOperationException("peerAddrSize doesn't match peerAddrLength");
                }


                // Create the Hci message
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                {
                    memStream.Append((Byte)HCIPktType.Command);
                    memStream.Append(BitConverter.GetBytes((UInt16)opCode));
                    memStream.Append((Byte)dataLength);
                    memStream.Append((Byte)highDutyCycle);
                    memStream.Append((Byte)whiteList);
                    memStream.Append((Byte)addrTypePeer);
                    // The address goes through AppendLittleEndian, so its byte order on the wire
                    // is set by that helper, not by the array as stored.
                    memStream.AppendLittleEndian((Byte[])peerAddr);
                    data = memStream.ToArray();
                }

                return data;
            }

            /// <summary>
            /// Ends on GAP_EstablishLink or GAP_TerminateLink. A command status, even a failed one,
            /// is kept but does not end the wait, so after a rejected request the loop runs until
            /// the parser returns null.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                bool bDone = false;
                List<HCIEvent> hciEvents = new List<HCIEvent>();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

                while (bDone == false)
                {
                    HCIEvent hciEvent = ep2.GetEvent(cancellationTokenSource.Token);
                    if (hciEvent == null)
                        break;
                    hciEvents.Add(hciEvent);
                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_EstablishLink) 
                    {
                        bDone = true;
                    }

                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_TerminateLink)
                    {
                        bDone = true;
                    }
                }
                return hciEvents;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run<List<HCIEvent>>(() => { return GetRsp(ep2); });
            }
        }




        //Command - Not an Event
        //Event - CommandStatus
        //Event - GAP_TerminateLink
        public class GAP_TerminateLinkRequest
        {
            /// <summary>
            /// Two bytes of connection handle plus one byte of reason.
            /// </summary>
            public Byte dataLength = 3;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.GAP_TerminateLinkRequest;

            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            private UInt16 _connHandle;
            /// <summary>
            /// Sent as a single byte, so only the low byte of the enum value reaches the packet.
            /// </summary>
            private HCIExt_StatusCodes _termReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN;

            public UInt16 connHandle
            {
                get
                {
                    return _connHandle;
                }
                set
                {
                    _connHandle = value;
                }
            }

            public HCIExt_StatusCodes termReason
            {
                get
                {
                    return _termReason;
                }
                set
                {
                    _termReason = value;
                }
            }

            /// <summary>
            /// Packet is 7 bytes: type, opcode (2), length 3, connection handle in host byte order
            /// (2), then the reason byte.
            /// </summary>
            public Byte[] ToBytes()
            {
                Byte[] data = null;

                // Create the Hci message
                using (System.IO.MemoryStream memStream = new System.IO.MemoryStream())
                {
                    memStream.Append((Byte)HCIPktType.Command);
                    memStream.Append(BitConverter.GetBytes((UInt16)opCode));
                    memStream.Append((Byte)dataLength);
                    memStream.Append(BitConverter.GetBytes((UInt16)connHandle));
                    memStream.Append((Byte)termReason);
                    data = memStream.ToArray();
                }

                return data;
            }

            /// <summary>
            /// Ends on a failed extension command status or on GAP_TerminateLink. A status of 0
            /// means the request was accepted, so the loop keeps waiting for the terminate event.
            /// The status opcode is not checked, so a failure reported for another command also
            /// ends this wait.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                bool bDone = false;
                List<HCIEvent> hciEvents = new List<HCIEvent>();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

                while (bDone == false)
                {
                    HCIEvent hciEvent = ep2.GetEvent(cancellationTokenSource.Token);
                    if (hciEvent == null)
                        break;
                    hciEvents.Add(hciEvent);

                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus)
                    {
                        GAP_HCI_ExtentionCommandStatus extCmdStatus = new GAP_HCI_ExtentionCommandStatus(hciEvent._data);
                        // For example, a status of 0 falls through and reading continues, while
                        // any non-zero status such as 0x12 sets bDone and returns at once with the
                        // events gathered so far.
                        if ((int)extCmdStatus.Status != 0)
                        {
                            bDone = true;
                        }
                    }

                    if (hciEvent.EventCode == HCIEvtCode.HCI_LE_ExtEvent && new HCI_LE_ExtEvent(hciEvent._data).Event == HCIEvtOpCode.GAP_TerminateLink)
                    {
                        bDone = true;
                    }
                }
                return hciEvents;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run<List<HCIEvent>>(() => { return GetRsp(ep2); });
            }
        }
    }

}
