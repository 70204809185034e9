/*
 * Numbers the HCI packet kinds 1 to 4 explicitly; zero, the default value, names no member.
 */
namespace GateKeeper.BLE.BLEHci
{
    internal enum PacketType
    {
        Command = 0x01,
        AsyncData = 0x02,
        SyncData = 0x03,
        Event = 0x04
    }
}
