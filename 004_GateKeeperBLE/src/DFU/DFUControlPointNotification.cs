/*
 * Parses a control-point notification from the first three bytes of its data: the opcode, the
 * opcode of the request it answers, and the result. FirmwareUpdater builds one for each
 * notification it receives and checks only ResponseValue.
 */
namespace GateKeeper.BLE.DFU
{
    public enum DFUControlPointOpcode
    {
        RFU = 0x00,
        START_DFU = 0x01,
        INITIALIZE_DFU_PARAMETERS = 0x02,
        RECEIVE_FIRMWARE_IMAGE = 0x03,
        VALIDATE_FIRMWARE = 0x04,
        ACTIVATE_IMAGE_AND_RESET = 0x05,
        RESET_SYSTEM = 0x06,
        REPORT_RECEIVED_IMAGE_SIZE = 0x07,
        PACKET_RECEIPT_NOTIFICATION_REQUEST = 0x08,
        RESPONSE_CODE = 0x10,
        PACKET_RECEIPT_NOTIFICATION = 0x11
    }

    public enum DFUControlPointResponseValue
    {
        RFU = 0x00,
        SUCCESS = 0x01,
        INVALID_STATE = 0x02,
        NOT_SUPPORTED = 0x03,
        DATA_SIZE_EXCEEDS_LIMIT = 0x04,
        CRC_ERROR = 0x05,
        OPERATION_FAILED = 0x06
    }

    public class DFUControlPointNotification
    {
        public DFUControlPointOpcode Opcode { get; set; }

        public DFUControlPointOpcode ReqOpcode { get; set; }

        public DFUControlPointResponseValue ResponseValue { get; set; }
                
        public DFUControlPointNotification(byte[] data)
        {
            // Data shorter than three bytes throws IndexOutOfRangeException. Bytes outside the
            // enums are cast without any check, so they become values with no name.
            Opcode = (DFUControlPointOpcode)data[0];
            ReqOpcode = (DFUControlPointOpcode)data[1];
            ResponseValue = (DFUControlPointResponseValue)data[2];
        }
    }
}
