using System.IO.Ports;

namespace GateKeeper.BLE
{
    /// <summary>
    /// The settings a serial port is opened with; the dongle uses 57600 8N1 with RTS and DTR off.
    /// </summary>
    public class SerialPortConfig
    {
        public string Name { get; private set; }
        public int BaudRate { get; private set; }
        public int DataBits { get; private set; }
        public StopBits StopBits { get; private set; }
        public Parity Parity { get; private set; }
        public bool RtsEnable { get; private set; }
        public bool DtrEnable { get; private set; }

        public SerialPortConfig(string name, int baudRate, int dataBits, StopBits stopBits, Parity parity, bool rtsEnable, bool dtrEnable)
        {
            Name = name;
            BaudRate = baudRate;
            DataBits = dataBits;
            StopBits = stopBits;
            Parity = parity;
            RtsEnable = rtsEnable;
            DtrEnable = dtrEnable;
        }
    }
}
