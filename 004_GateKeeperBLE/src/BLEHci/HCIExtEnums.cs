/*
 * Names the numeric parameter values for a set of controller extension settings, and gives a table
 * of HCI status codes. Each enum here sets only its first member to 0x00 and lets the rest count
 * up by one. A member's value is therefore its position, so reordering, inserting or removing
 * members changes the numbers that are sent or matched.
 */
namespace GateKeeper.BLE.BLEHci
{
    /// <summary>
    /// The two-member enums from here to HCIExt_SetFastTxRespTimeCtrl all follow one pattern: the
    /// disable, standard or first option is 0, and the other option is 1.
    /// </summary>
    internal enum HCIExt_ClkDivideOnHaltCtrl
    {
        HCI_EXT_DISABLE_CLK_DIVIDE_ON_HALT = 0x00,
        HCI_EXT_ENABLE_CLK_DIVIDE_ON_HALT,
    }

    internal enum HCIExt_CwMode
    {
        HCI_EXT_TX_MODULATED_CARRIER = 0x00,
        HCI_EXT_TX_UNMODULATED_CARRIER,
    }

    internal enum HCIExt_DelayPostProcCtrl
    {
        HCI_EXT_DISABLE_DELAY_POST_PROC = 0x00,
        HCI_EXT_ENABLE_DELAY_POST_PROC,
    }

    internal enum HCIExt_OnePktPerEvtCtrl
    {
        HCI_EXT_DISABLE_ONE_PKT_PER_EVT = 0x00,
        HCI_EXT_ENABLE_ONE_PKT_PER_EVT,
    }

    internal enum HCIExt_RxGain
    {
        HCI_EXT_RX_GAIN_STD = 0x00,
        HCI_EXT_RX_GAIN_HIGH,
    }
    internal enum HCIExt_SetFastTxRespTimeCtrl
    {
        HCI_EXT_DISABLE_FAST_TX_RESP_TIME = 0x00,
        HCI_EXT_ENABLE_FAST_TX_RESP_TIME,
    }
    /// <summary>
    /// Values run by position from 0x00 to 0x3F; for example, HCI_ERR_INVALID_HCI_CMD_PARAMS is 18
    /// (0x12), and HCI_ERR_MAC_CONN_FAILED, the 64th member, is 63.
    /// </summary>
    internal enum HCIExt_StatusCodes
    {
        HCI_SUCCESS = 0x00,
        HCI_ERR_UNKNOWN_HCI_CMD,
        HCI_ERR_UNKNOWN_CONN_ID,
        HCI_ERR_HW_FAILURE,
        HCI_ERR_PAGE_TIMEOUT,
        HCI_ERR_AUTH_FAILURE,
        HCI_ERR_PIN_KEY_MISSING,
        HCI_ERR_MEM_CAP_EXCEEDED,
        HCI_ERR_CONN_TIMEOUT,
        HCI_ERR_CONN_LIMIT_EXCEEDED,
        HCI_ERR_SYNCH_CONN_LIMIT_EXCEEDED,
        HCI_ERR_ACL_CONN_ALREADY_EXISTS,
        HCI_ERR_CMD_DISALLOWED,
        HCI_ERR_CONN_REJ_LIMITED_RESOURCES,
        HCI_ERR_CONN_REJECTED_SECURITY_REASONS,
        HCI_ERR_CONN_REJECTED_UNACCEPTABLE_BDADDR,
        HCI_ERR_CONN_ACCEPT_TIMEOUT_EXCEEDED,
        HCI_ERR_UNSUPPORTED_FEATURE_PARAM_VALUE,
        HCI_ERR_INVALID_HCI_CMD_PARAMS,
        HCI_ERR_REMOTE_USER_TERM_CONN,
        HCI_ERR_REMOTE_DEVICE_TERM_CONN_LOW_RESOURCES,
        HCI_ERR_REMOTE_DEVICE_TERM_CONN_POWER_OFF,
        HCI_ERR_CONN_TERM_BY_LOCAL_HOST,
        HCI_ERR_REPEATED_ATTEMPTS,
        HCI_ERR_PAIRING_NOT_ALLOWED,
        HCI_ERR_UNKNOWN_LMP_PDU,
        HCI_ERR_UNSUPPORTED_REMOTE_FEATURE,
        HCI_ERR_SCO_OFFSET_REJ,
        HCI_ERR_SCO_INTERVAL_REJ,
        HCI_ERR_SCO_AIR_MODE_REJ,
        HCI_ERR_INVALID_LMP_PARAMS,
        HCI_ERR_UNSPECIFIED_ERROR,
        HCI_ERR_UNSUPPORTED_LMP_PARAM_VAL,
        HCI_ERR_ROLE_CHANGE_NOT_ALLOWED,
        HCI_ERR_LMP_LL_RESP_TIMEOUT,
        HCI_ERR_LMP_ERR_TRANSACTION_COLLISION,
        HCI_ERR_LMP_PDU_NOT_ALLOWED,
        HCI_ERR_ENCRYPT_MODE_NOT_ACCEPTABLE,
        HCI_ERR_LINK_KEY_CAN_NOT_BE_CHANGED,
        HCI_ERR_REQ_QOS_NOT_SUPPORTED,
        HCI_ERR_INSTANT_PASSED,
        HCI_ERR_PAIRING_WITH_UNIT_KEY_NOT_SUPPORTED,
        HCI_ERR_DIFFERENT_TRANSACTION_COLLISION,
        /// <summary>
        /// The RESERVED members hold their positions so that the codes after them keep their
        /// values; dropping one would shift every later code down by one.
        /// </summary>
        HCI_ERR_RESERVED1,
        HCI_ERR_QOS_UNACCEPTABLE_PARAM,
        HCI_ERR_QOS_REJ,
        HCI_ERR_CHAN_ASSESSMENT_NOT_SUPPORTED,
        HCI_ERR_INSUFFICIENT_SECURITY,
        HCI_ERR_PARAM_OUT_OF_MANDATORY_RANGE,
        HCI_ERR_RESERVED2,
        HCI_ERR_ROLE_SWITCH_PENDING,
        HCI_ERR_RESERVED3,
        HCI_ERR_RESERVED_SLOT_VIOLATION,
        HCI_ERR_ROLE_SWITCH_FAILED,
        HCI_ERR_EXTENDED_INQUIRY_RESP_TOO_LARGE,
        HCI_ERR_SIMPLE_PAIRING_NOT_SUPPORTED_BY_HOST,
        HCI_ERR_HOST_BUSY_PAIRING,
        HCI_ERR_CONN_REJ_NO_SUITABLE_CHAN_FOUND,
        HCI_ERR_CONTROLLER_BUSY,
        HCI_ERR_UNACCEPTABLE_CONN_INTERVAL,
        HCI_ERR_DIRECTED_ADV_TIMEOUT,
        HCI_ERR_CONN_TERM_MIC_FAILURE,
        HCI_ERR_CONN_FAILED_TO_ESTABLISH,
        HCI_ERR_MAC_CONN_FAILED
    }
    /// <summary>
    /// The values 0 to 3 are positions, not the dBm figures in the names; for example, casting
    /// HCI_EXT_TX_POWER_0_DBM to a number gives 2.
    /// </summary>
    internal enum HCIExt_TxPower
    {
        HCI_EXT_TX_POWER_MINUS_23_DBM = 0x00,
        HCI_EXT_TX_POWER_MINUS_6_DBM,
        HCI_EXT_TX_POWER_0_DBM,
        HCI_EXT_TX_POWER_4_DBM
    }
}
