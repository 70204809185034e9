using System.Runtime.InteropServices;
#pragma warning disable IDE0130
namespace GateKeeper.BLE.TI
{
    internal static class SolidSerialPortFactory
    {
        /// <summary>
        /// macOS and Linux get the port that reads on its own thread, since Mono never raises
        /// SerialPort.DataReceived; any other OS gets the Windows implementation.
        /// </summary>
        public static SolidSerialPort CreatePort()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new MacSolidSerialPort();
            }
            else
            {
                return new WindowsSolidSerialPort();
            }
        }

        /// <summary>
        /// Same platform rule as the parameterless overload; keep both in step when adding a
        /// platform.
        /// </summary>
        public static SolidSerialPort CreatePort(SerialPortConfig config)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new MacSolidSerialPort(config);
            }
            else
            {
                return new WindowsSolidSerialPort(config);
            }
        }
    }
}
