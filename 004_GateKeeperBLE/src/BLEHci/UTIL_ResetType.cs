/*
 * Hard_Reset is 0, which is also the enum's default, and Soft_Reset is implicitly 1.
 */
namespace GateKeeper.BLE.BLEHci
{
    internal enum UTIL_ResetType
    {
        Hard_Reset = 0x00,
        Soft_Reset
    }
}
