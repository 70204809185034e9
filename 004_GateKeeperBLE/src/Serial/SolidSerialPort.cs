using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;

namespace GateKeeper.BLE.Serial
{
    /// <summary>
    /// Wraps a SerialPort. On Dispose or a failed open, SafeDisconnect tears it down and swallows
    /// the exceptions the framework stream can throw while closing.
    /// </summary>
    internal class SolidSerialPort : IDisposable
    {
        public readonly SerialPort _port;
        private readonly Stream _internalSerialStream;

        public event SerialDataReceivedEventHandler DataReceived;

        public SolidSerialPort(SerialPortConfig portConfig)
        {
            if (portConfig == null) { throw new ArgumentNullException("portConfig"); }
            SerialPortFixer.Execute(portConfig.Name);

            var p = new SerialPort(portConfig.Name, portConfig.BaudRate, portConfig.Parity, portConfig.DataBits, portConfig.StopBits)
                {
                    RtsEnable = portConfig.RtsEnable,
                    DtrEnable = portConfig.DtrEnable,
                    ReadTimeout = 1000,
                    WriteTimeout = 5000
                };
            p.Open();
            try
            {
                // Captured right after Open so that Dispose and the failure path below can close
                // the underlying stream directly.
                _internalSerialStream = p.BaseStream;
                _port = p;

                // Drops bytes that arrived before this wrapper was ready. EventParser frames
                // events from the length byte at offset 2, so a stale partial event would misalign
                // every event after it.
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();

                p.DataReceived += port_DataReceived;
            }
            catch (Exception)
            {
                var intSerialStream = _internalSerialStream;
                if (intSerialStream == null)
                {
                    // If BaseStream itself threw, the stream is taken from the SerialPort private
                    // field. When that field does not exist, the original exception is rethrown
                    // without cleanup.
                    var fi = typeof(SerialPort).GetField("internalSerialStream", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fi == null) throw;
                    intSerialStream = (Stream)fi.GetValue(p);
                }
                SafeDisconnect(p, intSerialStream);
                throw;
            }
        }

        public bool IsOpen { get { return _port.IsOpen; } }

        public int ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _port.WriteTimeout; }
            set { _port.WriteTimeout = value; }
        }

        
        public int ReadByte()
        {
            return _port.ReadByte();
        }

        public byte[] ReadExisting()
        {
            var buffer = new byte[_port.BytesToRead];
            var read = buffer.Length == 0 ? 0 : _port.Read(buffer, 0, buffer.Length);
            if (read != buffer.Length) { Array.Resize(ref buffer, read); }
            return buffer;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _port.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer)
        {
            Write(buffer,0, buffer.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        public String PortName
        {
            get { return _port.PortName; }
        }

        public string ReadLine()
        {
            // Blocks until Environment.NewLine arrives or ReadTimeout expires. The delimiter is
            // not part of the result.
            return _port.ReadTo(Environment.NewLine);
        }

        public void SendCmd(dynamic command)
        {
            // command is bound at run time. Any object whose ToBytes() returns byte[] works, and
            // one without it throws RuntimeBinderException here.
            var bytes = (byte[]) command.ToBytes();
            Write(bytes,0, bytes.Length);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this on a secondary thread. Sender is the inner SerialPort, not
            // this wrapper.
            if (DataReceived != null)
            {
                DataReceived(sender, e);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            SafeDisconnect(_port, _internalSerialStream);
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        private static void SafeDisconnect(SerialPort port, Stream internalSerialStream)
        {
            // Finalizers are suppressed so neither object runs its own close later on the
            // finalizer thread, where an exception would end the process.
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(internalSerialStream);
            // Order matters: the event loop is stopped first, then the stream is closed, then the
            // port.
            ShutdownEventLoopHandler(internalSerialStream);
            try
            {
                internalSerialStream.Close();
            }
            catch (Exception)
            {
                //Ignore, we can't control how the native serial stream handles disposal.
                //It has been observed to throw ObjectDisposedExceptions ... but it can still 
                //be closed 'successfully' subsequently
            }

            try
            {
                port.Close();
            }
            catch (Exception)
            {
                //Ignore, we can't control how the native serial port handles disposal.
                //It has been observed to throw ObjectDisposedExceptions or IOException.
            }
        }

        private static void ShutdownEventLoopHandler(Stream internalSerialStream)
        {
            //Must signal the EventLoopRunner to terminate, otherwise it will continue to attempt to
            //read from the disposed stream. This should be happening already.. but apparently on some
            //systems this is not happening.
            try
            {
                var fiEventRunner = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fiEventRunner != null)
                {
                    var eventRunner = fiEventRunner.GetValue(internalSerialStream);
                    var typeEventRunner = eventRunner.GetType();
                    var fiEndEventLoop = typeEventRunner.GetField("endEventLoop", BindingFlags.NonPublic | BindingFlags.Instance);
                    var fiEventLoopEndedSignal = typeEventRunner.GetField("eventLoopEndedSignal", BindingFlags.NonPublic | BindingFlags.Instance);
                    var fiWaitCommEventWaitHandle = typeEventRunner.GetField("waitCommEventWaitHandle", BindingFlags.NonPublic | BindingFlags.Instance);     
                    if (fiEndEventLoop != null && fiEventLoopEndedSignal != null && fiWaitCommEventWaitHandle != null)
                    {
                        var eventLoopEndedSignal = (WaitHandle)fiEventLoopEndedSignal.GetValue(eventRunner);
                        var waitCommEventWaitHandle = (ManualResetEvent)fiWaitCommEventWaitHandle.GetValue(eventRunner);

                        //Signal the event loop to end, and wait to receive a signal back, which will happen when the event loop acts
                        //on the endEventLoop being 'true'
                        fiEndEventLoop.SetValue(eventRunner, true);
                        // Set is repeated every 2 s until the loop reports it has ended. There is
                        // no overall limit, so this blocks as long as the loop keeps running.
                        do
                        {
                            ////The analyzer compains that it cannot predicate this call to 'Set' a state 'true' hence not Disposed
                            ////and thus points to a potential error-path where the object will never be disposed.
                            ////It is not necessary to close this object, as the lifetime/availability of this object is required until
                            ////the .DataRecived event terminates, so
                            waitCommEventWaitHandle.Set();
                        } while (!eventLoopEndedSignal.WaitOne(2000));
                    }

                }
            }
            catch (Exception)
            {
                //Ignore exceptions. These fields were confirmed to exist in the .NET Framework 4.5 source code from Reference Source.
                //but this may change in the future. Or when this operation is attempted on Mono.
            }
        }
    }
}
