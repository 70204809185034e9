using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GateKeeper.BLE.BLEHci;
using GateKeeper.BLE.BLEHci.ATTEvents;
using GateKeeper.BLE.BLEHci.GAPEvents;
using static GateKeeper.BLE.BLEHci.GAPCmds;
using static GateKeeper.BLE.BLEHci.GATTCmds;
using static GateKeeper.BLE.BLEHci.HCICmds;

namespace GateKeeper.BLE
{
    /// <summary>
    /// A key connected through BTAdapter (the oldest BLE generation): its battery, beep and a poll
    /// of the link RSSI and the key's acceleration. Every exchange runs under the adapter's
    /// serialLock, as the adapter's own do.
    /// </summary>
    public class BTDevice
    {
        private static readonly byte[] BATTERY_UUID = { 0x2A, 0x19 };
        private static readonly byte[] BEEP_UUID = { 0x2A, 0x06 };
        private static readonly byte[] ACCELERATION_UUID = { 0x00, 0x00, 0x2A, 0x02, 0x00, 0x00, 0x40, 0x00, 0x80, 0x00, 0x08, 0x00, 0x70, 0xE1, 0xCC, 0xAD };

        private readonly BTAdapter adapter;
        /// <summary>
        /// Used in every command and to match termination events to this link.
        /// </summary>
        private readonly ushort connHandle;
        private Thread pollThread;

        public BTAddress Address { get; private set; }
        public bool IsConnected { get; private set; }
        public int PollInterval { get; set; }

        public event EventHandler<BTDevice> Disconnected;
        public event EventHandler<BTPollResult> Polled;

        public BTDevice(BTAdapter adapter, BTAddress address, ushort connHandle)
        {
            this.adapter = adapter;
            this.connHandle = connHandle;
            Address = address;
            IsConnected = true;
            // Milliseconds; read each round, so a change applies from the next sleep.
            PollInterval = 1000;
        }

        /// <summary>
        /// The battery level in percent, or -1 when it can't be read.
        /// </summary>
        public int ReadBattery()
        {
            var value = ReadByUUID(BATTERY_UUID);
            // Only the first byte is used; a missing or empty value gives -1.
            return value != null && value.Length > 0 ? value[0] : -1;
        }

        public bool Beep()
        {
            // The alert level's value follows its declaration: the value handle is in the
            // declaration's data, after its properties byte.
            var decl = Exchange(new GATT_DiscCharsByUUID { connHandle = connHandle, type = BEEP_UUID }, c => c.ToBytes(), (c, p) => c.GetRsp(p))
                .OfType<ATT_ReadByTypeRsp>().FirstOrDefault(r => r.Data != null && r.Data.Length >= 3);
            if (decl == null)
                return false;
            // Bytes 1 and 2 of the declaration, read in machine byte order, e.g. { props, 0x10,
            // 0x00 } gives handle 0x0010 on a little-endian host; the length check above
            // guarantees them.
            var write = new GATT_WriteCharValue { connHandle = connHandle, handle = BitConverter.ToUInt16(decl.Data, 1), value = new byte[] { 1 } };
            // True only when the key answers the write.
            return Exchange(write, c => c.ToBytes(), (c, p) => c.GetRsp(p)).OfType<ATT_WriteRsp>().Any();
        }

        public void Disconnect()
        {
            Exchange(new GAP_TerminateLinkRequest { connHandle = connHandle, termReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN }, c => c.ToBytes(), (c, p) => c.GetRsp(p));
            // Marks the key lost whatever the reply; if a termination event already did, this
            // returns without raising Disconnected twice.
            Lost();
        }

        /// <summary>
        /// Polls every PollInterval ms until the link is lost.
        /// </summary>
        public void BeginPoll()
        {
            pollThread = new Thread(() =>
            {
                // Ends once anything calls Lost: this loop, Disconnect, or any Exchange that sees
                // the link terminated.
                while (IsConnected)
                {
                    try
                    {
                        var rsps = Exchange(new HCIStatus_ReadRSSI { connHandle = connHandle }, c => c.ToBytes(), (c, p) => c.GetRsp(p));
                        var rssi = rsps.OfType<HCI_ReadRSSICommandComplete>().FirstOrDefault();
                        // A missing or failed RSSI read counts as a lost link.
                        if (rssi == null || rssi.Status != HCI_StatusCodes.SUCCESS)
                        {
                            Lost();
                            break;
                        }
                        var accel = ReadByUUID(ACCELERATION_UUID);
                        Polled?.Invoke(this, new BTPollResult
                        {
                            Time = DateTime.Now,
                            Device = this,
                            RSSI = rssi.RSSI,
                            Acceleration = accel != null && accel.Length > 0 ? accel[0] : 0
                        });
                    }
                    catch (Exception e)
                    {
                        // An error does not stop polling; the loop goes on while the key counts as
                        // connected.
                        adapter.HandleError(e);
                    }
                    Thread.Sleep(PollInterval);
                }
            }) { IsBackground = true };
            pollThread.Start();
        }

        public override string ToString()
        {
            return Address.ToString();
        }

        private byte[] ReadByUUID(byte[] uuid)
        {
            var read = new GATT_ReadUsingCharUUID { connHandle = connHandle, type = uuid };
            // The first response that carries data, or null when none does.
            return Exchange(read, c => c.ToBytes(), (c, p) => c.GetRsp(p)).OfType<ATT_ReadByTypeRsp>().FirstOrDefault(r => r.Data != null)?.Data;
        }

        /// <summary>
        /// Sends a command and returns its events decoded; a link termination among them marks the
        /// key lost. Nothing is sent once the dongle is gone.
        /// </summary>
        private List<object> Exchange<T>(T cmd, Func<T, byte[]> bytes, Func<T, EventParser, List<HCIEvent>> rsp)
        {
            List<HCIEvent> events;
            lock (adapter.serialLock)
            {
                // An empty list, not null, so callers' OfType and Any still work.
                if (!IsConnected || adapter.serial == null)
                    return new List<object>();
                adapter.serial.Write(bytes(cmd));
                // The reply is read under the same lock as the write, so no other exchange can
                // write between them.
                events = rsp(cmd, adapter.parser) ?? new List<HCIEvent>();
            }
            // Decoding and Lost run after the lock is released, so Disconnected handlers run
            // without holding serialLock.
            var decoded = events.Select(Decode).ToList();
            if (decoded.OfType<GAP_TerminateLink>().Any(t => t.ConnHandle == connHandle))
                Lost();
            return decoded;
        }

        private static object Decode(HCIEvent e)
        {
            // Every Command Complete event is decoded as an RSSI result.
            if (e.EventCode == HCIEvtCode.HCI_CommandCompleteEvent)
                return new HCI_ReadRSSICommandComplete(e._data);
            if (e.EventCode != HCIEvtCode.HCI_LE_ExtEvent)
                return e;
            switch (new HCI_LE_ExtEvent(e._data).Event)
            {
                case HCIEvtOpCode.ATT_ReadByTypeRsp: return new ATT_ReadByTypeRsp(e._data);
                case HCIEvtOpCode.ATT_WriteRsp: return new ATT_WriteRsp(e._data);
                case HCIEvtOpCode.GAP_TerminateLink: return new GAP_TerminateLink(e._data);
                // Events not listed come back as the undecoded HCIEvent.
                default: return e;
            }
        }

        private void Lost()
        {
            // After the first loss, later calls return without raising Disconnected again.
            if (!IsConnected)
                return;
            IsConnected = false;
            Disconnected?.Invoke(this, this);
        }
    }
}
