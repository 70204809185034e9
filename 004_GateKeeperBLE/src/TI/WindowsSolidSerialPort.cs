using GateKeeper.Common;
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;

namespace GateKeeper.BLE.TI
{
    internal class WindowsSolidSerialPort : SolidSerialPort
    {
        public readonly SerialPort _port;
        private readonly Stream _internalSerialStream;

        public event SerialDataReceivedEventHandler DataReceived;

        public WindowsSolidSerialPort()
        {

        }

        public WindowsSolidSerialPort(SerialPortConfig portConfig)
        {
            if (portConfig == null)
                throw new ArgumentNullException("portConfig");

            SerialPortFixer.Execute(portConfig.Name);
            var port = new SerialPort(portConfig.Name, portConfig.BaudRate, portConfig.Parity, portConfig.DataBits, portConfig.StopBits);
            port.RtsEnable = portConfig.RtsEnable;
            port.DtrEnable = portConfig.DtrEnable;
            port.ReadTimeout = 1000;
            port.WriteTimeout = 5000;
            port.Open();
            
            try
            {
                _internalSerialStream = port.BaseStream;
                _port = port;

#if WINEMU
#else
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
#endif
            }
            catch (Exception)
            {
                // Failure occurs when bluetooth device is added after application is fully connected.
                var internalSerialStream = _internalSerialStream;
                if (internalSerialStream == null)
                {
                    var internalSerialStreamField = typeof(SerialPort).GetField("internalSerialStream", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (internalSerialStreamField == null)
                        throw;    // Could not fixup exception.
                    internalSerialStream = (Stream)internalSerialStreamField.GetValue(port);
                }

                SafeDisconnect(port, internalSerialStream);
                throw;
            }

            port.DataReceived += Port_DataReceived;
        }

        public bool IsOpen { get { return _port != null && _port.IsOpen; } }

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

        public int BytesToRead
        {
            get { return _port.BytesToRead; }
        }

        public int ReadByte()
        {
            return _port.ReadByte();
        }

        public byte[] ReadExisting()
        {
            var buffer = new byte[_port.BytesToRead];
            var read = _port.Read(buffer, 0, buffer.Length);
            Array.Resize(ref buffer, read);
            return buffer;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _port.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer)
        {
            this.Write(buffer, 0, buffer.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        public string PortName { get { return _port.PortName; } }

        public string ReadLine()
        {
            return _port.ReadTo(Environment.NewLine);
        }

        public void SendCmd(object command)
        {
            byte[] cmd = ((dynamic)command).ToBytes();
            Write(cmd, 0, cmd.Length);
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            DataReceived?.Invoke(sender, e);
        }

        public void Close()
        {
            SafeDisconnect(_port, _internalSerialStream);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            SafeDisconnect(_port, _internalSerialStream);
            if (disposing)
                GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This method is fixing the problems that exist when using the SerialPort Class with BluetoothStreams.
        /// Init: This problem occurs when a bluetooth device is added before the application is fully loaded.
        /// Close: This problem exists in the Mono Framework for Linux.
        /// </summary>
        private static void SafeDisconnect(SerialPort port, Stream internalSerialStream)
        {
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(internalSerialStream);

            ShutdownEventLoopHandler(internalSerialStream);

            try
            {
                internalSerialStream.Close();
            }
            catch (Exception)
            {
            }

            try
            {
                port.Close();
            }
            catch (Exception)
            {
            }
        }


        private static void ShutdownEventLoopHandler(Stream internalSerialStream)
        {
            try
            {
                // SerialPort.internalSerialStream is primed incorrectly in the case of bluetooth passthru driver.
                var eventRunnerField = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.Instance | BindingFlags.NonPublic);
                if (eventRunnerField == null)
                    return;     // Issue does not exist with this type of connection.

                var eventRunner = eventRunnerField.GetValue(internalSerialStream);

                var eventRunnerType = eventRunner.GetType();
                var endEventLoopField = eventRunnerType.GetField("endEventLoop", BindingFlags.Instance | BindingFlags.NonPublic);
                var eventLoopEndedSignalField = eventRunnerType.GetField("eventLoopEndedSignal", BindingFlags.Instance | BindingFlags.NonPublic);
                var waitCommEventWaitHandleField = eventRunnerType.GetField("waitCommEventWaitHandle", BindingFlags.Instance | BindingFlags.NonPublic);

                if (endEventLoopField == null || eventLoopEndedSignalField == null || waitCommEventWaitHandleField == null)
                    return;     // Fields not found, cannot override close behavior.

                // Wait 2 seconds for event loop to exit.  If not detected, loop and set ManualResetEvent to ensure eventloop is exited gracefully.
                var eventLoopEndedSignal = (System.Threading.WaitHandle)eventLoopEndedSignalField.GetValue(eventRunner);
                var waitCommEvent = (System.Threading.ManualResetEvent)waitCommEventWaitHandleField.GetValue(eventRunner);

                endEventLoopField.SetValue(eventRunner, true);

                // Quick exit will result in this issue not occurring.
                // This block has been reported to fail due to port already being closed, or lack of SafeHandle for eventLoopEndedSignal.
                // However, attempting to fix will cause all sorts of other nuances.  Just swallow the exception and move along.
                do
                {
                    waitCommEvent.Set();
                } while (!eventLoopEndedSignal.WaitOne(2000));
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }
    }
}
