/*
 * Names L2CAP signalling values with explicit numbers, so member order does not affect them;
 * L2CAP_InfoTypes has no zero member, so its default value is unnamed.
 */
namespace GateKeeper.BLE.BLEHci
{
    internal enum L2CAP_ConnParamUpdateResult
    {
        CONN_PARAMS_ACCEPTED = 0x0000,
        CONN_PARAMS_REJECTED = 0x0001
    }

    internal enum L2CAP_InfoTypes
    {
        CONNECTIONLESS_MTU = 0x0001,
        EXTENDED_FEATURES = 0x0002,
        FIXED_CHANNELS = 0x0003
    }

    internal enum L2CAP_RejectReasons
    {
        L2CAP_REJECT_CMD_NOT_UNDERSTOOD = 0x0000,
        L2CAP_REJECT_SIGNAL_MTU_EXCEED = 0x0001,
        L2CAP_REJECT_INVALID_CID = 0x0002
    }
}
