namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    /// <summary>
    /// The type byte after the company ID in a key's manufacturer data; a key advertises its
    /// version info as type 0 followed by the firmware byte.
    /// </summary>
    internal enum CCAD_MfgDataType : byte
    {
        Version_Info = 0x00
    }
}
