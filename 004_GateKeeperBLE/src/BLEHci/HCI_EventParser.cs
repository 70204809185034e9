/*
 * Reassembles HCI events from serial bytes. EnqueueData appends incoming bytes to a locked queue
 * and signals a wait handle, while GetEvent waits on that handle, reads the length byte once three
 * header bytes are queued, and when a whole event is buffered builds an HCIEvent, removes its
 * bytes, raises EventReceived and returns it. HCIEvent only splits the header; subclasses decode
 * payloads from its raw bytes. The queue, lock, wait handle and completion flag are shared by
 * every call, and Dispose breaks off a pending wait.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using GateKeeper.BLE.BLEHci.GAPEvents;
using GateKeeper.BLE.Serial;

namespace GateKeeper.BLE.BLEHci
{
    class EventParser : IDisposable
    {
        public event EventHandler<EventReceivedEventArgs> EventReceived;
        /// <summary>
        /// Handlers run on the thread calling GetEvent, while the queue lock is held.
        /// </summary>
        private void OnEventReceived(HCIEvent e)
        {
            if (EventReceived != null)
                EventReceived(this, new EventReceivedEventArgs() { Event = e });
        }

        private Queue<byte> queue;
        private object queueLock;
        /// <summary>
        /// Auto-reset: each Set releases one wait, and several Sets made with no waiter merge into
        /// one.
        /// </summary>
        private EventWaitHandle _wh = new AutoResetEvent(false);
        /// <summary>
        /// Shared by both GetEvent overloads and Dispose; Dispose sets it to stop a pending loop.
        /// </summary>
        bool eventComplete;

        public class EventReceivedEventArgs : EventArgs
        {
            public HCIEvent Event { get; set;  } 
        }


        public EventParser()
        {
            this.queue = new Queue<byte>();
            this.queueLock = new object();
        }

        public void EnqueueData(byte[] data)
        {
            lock (this.queueLock)
            {
                foreach (byte b in data)
                {
                    this.queue.Enqueue(b);
                }
            }
            // Signalled after the lock is released, so the waiting reader can take the lock at
            // once.
            this._wh.Set();
        }
        public HCIEvent GetEvent()
        {
            HCIEvent eventOut = null;
            this.eventComplete = false;
            try
            {
                while (!this.eventComplete)
                {
                    // The 500 ms timeout makes the loop recheck the queue even when no new signal
                    // arrives, as when bytes for two events came in together.
                    this._wh.WaitOne(500);
                    lock (this.queueLock)
                    {
                        // The third byte holds the payload length, so nothing can be sized before
                        // it arrives.
                        if (this.queue.Count > 2)
                        {
                            // Example: a third byte of 0x06 means 6 payload bytes, so 9 bytes must
                            // be queued before the event is taken.
                            int eventLen = (int)queue.ToArray()[2] + 3;  // Time to wait for a 3 byte header. 
                            if (this.queue.Count >= eventLen)
                            {
                                // Take copies the bytes without removing them; they are dequeued
                                // only after the HCIEvent is built.
                                eventOut = new HCIEvent(this.queue.Take(eventLen).ToArray());
                                if (eventOut.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                                {
                                    // Decoded here only to log the extended opcode and status; the
                                    // caller still gets the plain HCIEvent.
                                    HCI_LE_ExtEvent e = new HCI_LE_ExtEvent(eventOut._data);
                                    Console.WriteLine("[EVT PARSED] {0} - {1}", e.Event, e.Status);
                                };
                                
                                for(int i = 0; i < eventLen; i++)
                                {
                                    // Removes exactly this event's bytes; any bytes after them
                                    // stay queued for the next call.
                                    this.queue.Dequeue();
                                }
                                this.OnEventReceived(eventOut);
                                eventComplete = true;
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException)
            {}
            // If Dispose nulls the wait handle or queue while the loop runs, the
            // NullReferenceException is swallowed and null comes back unless an event was already
            // built.
            return (eventOut);
        }

        public HCIEvent GetEvent(CancellationToken cancellationToken)
        {
            HCIEvent eventOut = null;
            this.eventComplete = false;
            try
            {
                // Works like the overload above, but also stops once the token is cancelled, which
                // is checked at least every 500 ms.
                while (!eventComplete && !cancellationToken.IsCancellationRequested)
                {
                    _wh.WaitOne(500);
                    lock (this.queueLock)
                    {
                        if (queue.Count > 2)
                        {
                            int eventLen = (int)queue.ToArray()[2] + 3;  // Time to wait for a 3 byte header. 
                            if (this.queue.Count >= eventLen)
                            {
                                eventOut = new HCIEvent(queue.Take(eventLen).ToArray());
                                if (eventOut.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                                {
                                    HCI_LE_ExtEvent e = new HCI_LE_ExtEvent(eventOut._data);
                                    Console.WriteLine("[EVT PARSED] {0} - {1}", e.Event, e.Status);
                                };
                                for (int i = 0; i < eventLen; i++)
                                {
                                    this.queue.Dequeue();
                                }
                                this.OnEventReceived(eventOut);
                                eventComplete = true;
                            }
                        }
                    }
                }
                // On cancellation every queued byte is dropped, even if an event finished in the
                // same pass, so a later call only sees bytes enqueued afterwards.
                if (cancellationToken.IsCancellationRequested)
                    lock (this.queueLock)
                        this.queue.Clear();
            }
            catch (NullReferenceException)
            { }
            return (eventOut);
        }

        #region - IDisposable -

        /// <summary>
        /// Sets the flag and signals before disposing the handle so that a waiting GetEvent wakes;
        /// its next use of the nulled handle or queue ends in the caught NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            this.eventComplete = true;
            _wh.Set();
            _wh.Dispose();
            _wh = null;
            queue = null;
        }

        # endregion
    }

    /// <summary>
    /// Base for every parsed event: it keeps the raw bytes and decodes the three-byte header.
    /// </summary>
    class HCIEvent
    {
        public readonly byte[] _data;
        public HCIEvtCode EventCode { get; set; } // Event Code
        public byte EventDataLength { get; set; }
        public int Length { get; private set; }

        public HCIEvent(byte[] data)
        {
            this._data = data;


            // The first byte is skipped; the event code and payload length follow it.
            using (MemoryStream ms = new MemoryStream(data.Skip(1).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    EventCode = (HCIEvtCode)br.ReadByte();
                    EventDataLength = br.ReadByte();
                }
            }
            // Header size, which subclasses skip through base.Length before reading their own
            // fields.
            Length = 3;
        }
    }
}
