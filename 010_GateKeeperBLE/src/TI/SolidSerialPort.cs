/*
 * Wraps a SerialPort so that a background thread pulls bytes off the port one at a time into a
 * concurrent queue, while callers drain that queue through Read and write straight to the port.
 * After each byte is queued, the DataReceived event fires on the reading thread, so a handler can
 * check BytesToRead and call Read. Close closes the port, then sets the stop flag and interrupts
 * and joins the thread; Dispose just calls Close.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Threading;

namespace GateKeeper.BLE.TI
{
    class SolidSerialPort : IDisposable
    {
        public readonly SerialPort port;
        private bool threadShouldStop;
        private Thread readThread;

        /// <summary>
        /// Bytes read from the port but not yet taken by Read; the reader thread enqueues while
        /// callers dequeue concurrently.
        /// </summary>
        private ConcurrentQueue<byte> bytesToRead = new ConcurrentQueue<byte>();

        /// <summary>
        /// Leaves port and the thread unset: IsOpen reports false and Close returns without error,
        /// but the timeout properties and Write throw NullReferenceException.
        /// </summary>
        public SolidSerialPort ()
        {
        }

        public SolidSerialPort (SerialPortConfig portConfig)
        {
            if (portConfig == null)
            {
                throw new ArgumentNullException("portConfig");
            }

            // The one-second read timeout makes an idle ReadByte throw, so the loop rechecks
            // threadShouldStop at least once a second. The end of the stream or a read error (the
            // device unplugged, the port closed) ends the thread.
            port = new SerialPort (
                    portConfig.Name, portConfig.BaudRate,
                    portConfig.Parity, portConfig.DataBits, portConfig.StopBits)
            {
                RtsEnable = portConfig.RtsEnable,
                DtrEnable = portConfig.DtrEnable,
                ReadTimeout = 1000,
                WriteTimeout = 5000
            };

            port.Open ();

            // A port that still reports closed after Open is turned into an IOException with no
            // message.
            if (!port.IsOpen)
                throw new IOException ();

            readThread = new Thread (() =>
            {
                while (!threadShouldStop)
                {
                    try
                    {
                        var read = port.ReadByte();
                        // ReadByte returns -1 at the end of the stream.
                        if (read < 0)
                            break;
                        var input = (byte)read;

                        bytesToRead.Enqueue(input);

                        // Raised once per byte, on the reader thread and with null event args; the
                        // next byte is not read until every handler returns.
                        DataReceived?.Invoke(this, null);
                    }
                    catch (ThreadInterruptedException)
                    {
                        // We want this so break out and terminate thread
                        break;
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            });

            readThread.Start ();
        }

        public void Close ()
        {
            port?.Close ();

            // Shut down read thread; a second call (Dispose after Close) finds no thread left.
            threadShouldStop = true;
            readThread?.Interrupt ();
            // Join waits until the loop exits, at worst once the pending read times out and the
            // stop flag is seen.
            readThread?.Join ();
            readThread = null;
        }

        public void Dispose ()
        {
            Close ();
        }

        #region Getters / Setters

        public bool IsOpen
        {
            get
            {
                return port != null && port.IsOpen;
            }
        }

        public int ReadTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return port.WriteTimeout; }
            set { port.WriteTimeout = value; }
        }

        /// <summary>
        /// Counts only queued bytes not yet drained by Read, not the port's own buffer.
        /// </summary>
        public int BytesToRead
        {
            get { return bytesToRead.Count; }
        }

        #endregion

        /// <summary>
        /// Never waits for data: it copies queued bytes in order until count is reached or the
        /// queue empties. With 3 bytes queued and count 5, buffer[offset] to buffer[offset+2] are
        /// filled and 3 is returned; an empty queue returns 0.
        /// </summary>
        public int Read (byte[] buffer, int offset, int count)
        {
            for (var i = 0; i < count; i++)
            {
                if (bytesToRead.TryDequeue (out var value))
                {
                    buffer[offset + i] = value;
                }
                else
                {
                    // Return the number of bytes read
                    return i;
                }
            }

            return count;
        }

        public void Write (byte[] buffer)
        {
            Write (buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes go straight to the port on the caller's thread and are bound by WriteTimeout.
        /// </summary>
        public void Write (byte[] buffer, int offset, int count)
        {
            port.Write (buffer, offset, count);
        }

        public event SerialDataReceivedEventHandler DataReceived;
    }
}
