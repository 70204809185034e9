using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Run before a COM port is opened on Windows: clears the port's abort-on-error flag, which a
    /// previous user of the port can leave set and which makes every later read and write fail
    /// until the error is cleared. Elsewhere it does nothing.
    /// </summary>
    public static class SerialPortFixer
    {
        public static void Execute(string portName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            using (var handle = CreateFile(@"\\.\" + portName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    return;

                var dcb = new DCB { DCBlength = (uint)Marshal.SizeOf(typeof(DCB)) };
                if (GetCommState(handle, ref dcb))
                {
                    dcb.Flags &= ~ABORT_ON_ERROR;
                    SetCommState(handle, ref dcb);
                }
            }
        }

        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, OPEN_EXISTING = 3;
        const uint ABORT_ON_ERROR = 1 << 14;

        [StructLayout(LayoutKind.Sequential)]
        struct DCB
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetCommState(SafeFileHandle handle, ref DCB dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetCommState(SafeFileHandle handle, ref DCB dcb);
    }
}
