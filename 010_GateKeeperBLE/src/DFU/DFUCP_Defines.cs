/*
 * Numeric codes for the DFU control point: the opcodes written to it or received from it, and the
 * result values carried in its replies. FirmwareUpdater writes these values as raw bytes.
 */
namespace GateKeeper.BLE.DFU
{
	public enum DFUControlPointOpcode
	{
        RFU = 0,
        START_DFU = 1,
        INITIALIZE_DFU_PARAMETERS = 2,
        RECEIVE_FIRMWARE_IMAGE = 3,
        VALIDATE_FIRMWARE = 4,
        ACTIVATE_IMAGE_AND_RESET = 5,
        RESET_SYSTEM = 6,
        REPORT_RECEIVED_IMAGE_SIZE = 7,
        PACKET_RECEIPT_NOTIFICATION_REQUEST = 8,
        /// <summary>
        /// RESPONSE_CODE is byte 0 of a reply, and DFUControlPointNotification reads it from there.
        /// </summary>
        RESPONSE_CODE = 16,
        PACKET_RECEIPT_NOTIFICATION = 17,
        }

    public enum DFUControlPointResponseValue
    {
        RFU = 0,
        SUCCESS = 1,
        INVALID_STATE = 2,
        NOT_SUPPORTED = 3,
        DATA_SIZE_EXCEEDS_LIMIT = 4,
        CRC_ERROR = 5,
        OPERATION_FAILED = 6
    }
}
