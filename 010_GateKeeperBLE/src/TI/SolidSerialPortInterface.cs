using System;
using System.IO.Ports;

namespace GateKeeper.BLE.TI
{
	/// <summary>
	/// The serial port TIAdapter talks through, as SolidSerialPortFactory hands it out:
	/// WindowsSolidSerialPort on Windows, MacSolidSerialPort (its own read thread) elsewhere. A
	/// port made without a configuration is never open.
	/// </summary>
	internal interface SolidSerialPort : IDisposable
	{
		event SerialDataReceivedEventHandler DataReceived;

		bool IsOpen { get; }
		int ReadTimeout { get; set; }
		int WriteTimeout { get; set; }
		int BytesToRead { get; }

		int Read(byte[] buffer, int offset, int count);
		void Write(byte[] buffer);
		void Write(byte[] buffer, int offset, int count);
		void Close();
	}
}
