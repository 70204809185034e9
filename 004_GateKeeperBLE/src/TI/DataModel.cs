/*
 * Enums for the ATT Find Information response formats and the Execute Write flags, with values as
 * in the Bluetooth ATT protocol.
 */
namespace GateKeeper.BLE.TI
{
    public enum ATT_FindInfoFormat
    {
        HANDLE_BT_UUID_TYPE__handles_and_16_bit_Bluetooth_UUIDs = 0x01,
        HANDLE_UUID_TYPE__handles_and_128_bit_UUIDs = 0x02
    }

    public enum ATT_ExecuteWriteFlags
    {
        Cancel_all_prepared_writes = 0x00,
        Immediately_write_all_pending_prepared_values = 0x01
    }
}
