/*
 * Serial port wrapper that reads on its own background thread instead of using the port's receive
 * event. The thread takes one byte at a time from System.IO.Ports.SerialPort, puts it in a
 * concurrent queue, and raises DataReceived once per byte on that thread. Read and BytesToRead
 * work only on the queue, so reads never block, while writes go straight to the port. Close must
 * be called to stop the reader thread and wait for it to end.
 */
using GateKeeper.Common;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GateKeeper.BLE.TI
{
    internal class MacSolidSerialPort : SolidSerialPort
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; in that case IsOpen is false, and
        /// the timeout properties and Write throw NullReferenceException.
        /// </summary>
        public readonly System.IO.Ports.SerialPort port;
        public event System.IO.Ports.SerialDataReceivedEventHandler DataReceived;
        bool threadShouldStop = false;
        Thread readThread;
        ConcurrentQueue<byte> bytesToRead = new ConcurrentQueue<byte>();

        public MacSolidSerialPort()
        {

        }

        public MacSolidSerialPort(SerialPortConfig portConfig)
        {
            if (portConfig == null)
                throw new ArgumentNullException("portConfig");
            port = new System.IO.Ports.SerialPort(portConfig.Name, portConfig.BaudRate, portConfig.Parity, portConfig.DataBits, portConfig.StopBits);
            port.RtsEnable = portConfig.RtsEnable;
            port.DtrEnable = portConfig.DtrEnable;
            // With a 1000 ms read timeout, the reader thread wakes at least once a second to check
            // threadShouldStop.
            port.ReadTimeout = 1000;
            port.WriteTimeout = 5000;
            port.Open();
            if (!port.IsOpen)
                throw new System.IO.IOException();

            readThread = new Thread(() =>
            {
                // A read timeout only rechecks threadShouldStop. The end of the stream or a read
                // error (the device unplugged, the port closed) ends the thread, as every further
                // read would fail at once.
                while (!threadShouldStop)
                {
                    try
                    {
                        int read = port.ReadByte();
                        if (read < 0)
                            break;
                        byte b = (byte)read;
                        bytesToRead.Enqueue(b);

                        // Passes null event args. A handler that empties the queue with Read may
                        // take several bytes at once, so the later events for those bytes find the
                        // queue empty.
                        DataReceived?.Invoke(this, null);
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (TimeoutException)
                    {
                        // Do nothing
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            });
            readThread.Start();
        }

        public void Close()
        {
            port?.Close();

            // Setting the flag and interrupting the thread stops the loop. Join then blocks until
            // the reader thread has really exited. A second call (Dispose after Close) finds no
            // thread left.
            threadShouldStop = true;
            readThread?.Interrupt();
            readThread?.Join();
            readThread = null;
        }

        public void Dispose()
        {
            this.Close();
        }

        public bool IsOpen { get { return port != null && port.IsOpen; } }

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

        public int BytesToRead
        {
            get
            {
                return bytesToRead.Count;
            }
        }

        /// <summary>
        /// Copies queued bytes without waiting and stops at the first failed dequeue; with 3 bytes
        /// queued and count 10 it fills buffer[offset] to buffer[offset + 2] and returns 3, and
        /// with none queued it returns 0.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b;
                if (bytesToRead.TryDequeue(out b))
                    buffer[offset + i] = b;
                else
                    return i;
            }

            return count;
        }

        public void Write(byte[] buffer)
        {
            this.Write(buffer, 0, buffer.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
        }
    }
}
