/*
 * Holds one poll reading (time, device, signal strength and acceleration), settable only from
 * inside its assembly.
 */
using System;
namespace GateKeeper.BLE
{
  public class BTPollResult
  {
    public DateTime Time { get; internal set; }
    public BTDevice Device { get; internal set; }
    public Int32 RSSI { get; internal set; }
    public Int32 Acceleration { get; internal set; }

    /// <summary>
    /// Joins the four values with ", " in declaration order, and throws if Device is null.
    /// </summary>
    public override String ToString()
    {
      return Time.ToString()
        + ", " + Device.ToString()
        + ", " + RSSI.ToString()
        + ", " + Acceleration.ToString();
    }
  }
}
