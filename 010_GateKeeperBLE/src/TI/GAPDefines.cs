using System;

namespace GateKeeper.BLE.TI
{
    // Public copies of the GAP and HCI extension enums that 004's BLEHci folder holds as internal
    // types; the TI command and event classes expose them.

    /// <summary> GAP parameter IDs </summary>
    public enum GAP_ParamId
    {
        TGAP_GEN_DISC_ADV_MIN = 0x0000,
        TGAP_LIM_ADV_TIMEOUT = 0x0001,
        TGAP_GEN_DISC_SCAN = 0x0002,
        TGAP_LIM_DISC_SCAN = 0x0003,
        TGAP_CONN_EST_ADV_TIMEOUT = 0x0004,
        TGAP_CONN_PARAM_TIMEOUT = 0x0005,
        TGAP_LIM_DISC_ADV_INT_MIN = 0x0006,
        TGAP_LIM_DISC_ADV_INT_MAX = 0x0007,
        TGAP_GEN_DISC_ADV_INT_MIN = 0x0008,
        TGAP_GEN_DISC_ADV_INT_MAX = 0x0009,
        TGAP_CONN_ADV_INT_MIN = 0x000A,
        TGAP_CONN_ADV_INT_MAX = 0x000B,
        TGAP_CONN_SCAN_INT = 0x000C,
        TGAP_CONN_SCAN_WIND = 0x000D,
        TGAP_CONN_HIGH_SCAN_INT = 0x000E,
        TGAP_CONN_HIGH_SCAN_WIND = 0x000F,
        TGAP_GEN_DISC_SCAN_INT = 0x0010,
        TGAP_GEN_DISC_SCAN_WIND = 0x0011,
        TGAP_LIM_DISC_SCAN_INT = 0x0012,
        TGAP_LIM_DISC_SCAN_WIND = 0x0013,
        TGAP_CONN_EST_ADV = 0x0014,
        TGAP_CONN_EST_INT_MIN = 0x0015,
        TGAP_CONN_EST_INT_MAX = 0x0016,
        TGAP_CONN_EST_SCAN_INT = 0x0017,
        TGAP_CONN_EST_SCAN_WIND = 0x0018,
        TGAP_CONN_EST_SUPERV_TIMEOUT = 0x0019,
        TGAP_CONN_EST_LATENCY = 0x001A,
        TGAP_CONN_EST_MIN_CE_LEN = 0x001B,
        TGAP_CONN_EST_MAX_CE_LEN = 0x001C,
        TGAP_PRIVATE_ADDR_INT = 0x001D,
        TGAP_CONN_PAUSE_CENTRAL = 0x001E,
        TGAP_CONN_PAUSE_PERIPHERAL = 0x001F,
        TGAP_SM_TIMEOUT = 0x0020,
        TGAP_SM_MIN_KEY_LEN = 0x0021,
        TGAP_SM_MAX_KEY_LEN = 0x0022,
        TGAP_FILTER_ADV_REPORTS = 0x0023,
        TGAP_SCAN_RSP_RSSI_MIN = 0x0024,
        TGAP_REJECT_CONN_PARAMS = 0x0025,
    }

    /// <summary>
    /// Roles are bit flags, so a device can hold more than one, such as Peripheral plus
    /// Broadcaster, which is 0x05.
    /// </summary>
    [Flags]
    public enum GAP_Profile
    {
        Broadcaster = 0x01,
        Observer = 0x02,
        Peripheral = 0x04,
        Central = 0x08
    }

    /// <summary> Type Discovery Mode </summary>
    public enum GAP_DiscoveryMode
    {
        Nondiscoverable = 0x00,
        General = 0x01,
        Limited = 0x02,
        All = 0x03,
    }

    public enum GAP_EnableDisable
    {
        Disable = 0x00,
        Enable = 0x01,
    }

    /// <summary> Advertisement Event Types </summary>
    public enum GAP_EventType
    {
        /// <summary> Connectable Undirected </summary>
        GAP_EVENT_CONN_UNDIRECT_AD = 0x00,
        /// <summary> Connectable Directed </summary>
        GAP_EVENT_CONN_DIRECT_AD = 0x01,
        /// <summary> Discoverable Undirected </summary>
        GAP_EVENT_DISCN_UNDIRECT_AD = 0x02,
        /// <summary> Non Connectable Undirected </summary>
        GAP_EVENT_NON_CONN_UNDIRECT_AD = 0x03,
        /// <summary> Scan Response Undirected </summary>
        GAP_EVENT_SCAN_RESPONSE = 0x04,
    }

    /// <summary> Appearance When BLE device is in GAP Peripheral Role, it will send its appearance data to a GAP Central device when the GAP Central device initiates connection and service discovery. The appearance characteristic defines the representation of the device to the user as an icon type or string. It does not mean the physical appearance such as color, shape, etc. Type: uint16 Values: Type Subtype Category 0 - UNKNOWN 64 - Generic Phone 128 - Generic Computer 193 - Sports Watch 256 - Generic Clock 320 - Generic Display 384 - Generic Remote Control 448 - Generic Eye glasses 512 - Generic Tag 576 - Generic Keyring 640 - Generic Media Player 704 - Generic Barcode Scanner 768 - Generic Thermometer 769 - Thermometer: Ear 832 - Generic Heart rate Sensor 833 - Heart Rate Sensor: Heart Rate Belt 896 - Generic Blood Pressure 897 - Blood Pressure: Arm 898 - Blood Pressure: Wrist 960 - Human Interface Device (HID). 961 - Keyboard 962 - Mouse 963 - Joystick 964 - Gamepad 965 - Digitizer Tablet 966 - Card Reader 967 - Digital Pen 968 - Barcode Scanner 1024 - Generic Glucose Meter 1089 - Running Walking Sensor : In-Shoe 1090 - Running Walking Sensor : On-Shoe 1091 - Running Walking Sensor : On-Hip 1152 - Generic Cycling 1153 - Cycling : Cycling Computer 1154 - Cycling : Speed Sensor 1155 - Cycling : Cadence Sensor 1156 - Cycling : Power Sensor 1157 - Cycling : Speed and Cadence Sensor 3136 - Pulse Oximeter : Generic 3137 - Pulse Oximeter : Fingertip 3138 - Pulse Oximeter : Wrist Worn 5184 - Outdoor Sports Activity : Generic 5185 - Outdoor Sports Activity : Location Display Device 5186 - Outdoor Sports Activity : Location and Navigation Display Device 5187 - Outdoor Sports Activity : Location Pod 5188 - Outdoor Sports Activity : Location and Navigation Pod </summary>
    public enum GAP_Appearance
    {
        UNKNOWN = 0,
        GENERIC_PHONE = 64,
        GENERIC_COMPUTER = 128,
        GENERIC_WATCH = 192,
        WATCH_SPORTS_WATCH = 193,
        GENERIC_CLOCK = 256,
        GENERIC_DISPLAY = 320,
        GENERIC_REMOTE_CONTROL = 384,
        GENERIC_EYE_GLASSES = 448,
        GENERIC_TAG = 512,
        GENERIC_KEYRING = 576,
        GENERIC_MEDIA_PLAYER = 640,
        GENERIC_BARCODE_SCANNER = 704,
        GENERIC_THERMOMETER = 768,
        THERMOMETER_EAR = 769,
        GENERIC_HEART_RATE_SENSOR = 832,
        HEART_RATE_SENSOR_HEART_RATE_BELT = 833,
        GENERIC_BLOOD_PRESSURE = 896,
        BLOOD_PRESSURE_ARM = 897,
        BLOOD_PRESSURE_WRIST = 898,
        HUMAN_INTERFACE_DEVICE_HID = 960,
        KEYBOARD = 961,
        MOUSE = 962,
        JOYSTICK = 963,
        GAMEPAD = 964,
        DIGITIZER_TABLET = 965,
        CARD_READER = 966,
        DIGITAL_PEN = 967,
        BARCODE_SCANNER = 968,
        GENERIC_GLUCOSE_METER = 1024,
        GENERIC_RUNNING_WALKING_SENSOR = 1088,
        RUNNING_WALKING_SENSOR_IN_SHOE = 1089,
        RUNNING_WALKING_SENSOR_ON_SHOE = 1090,
        RUNNING_WALKING_SENSOR_ON_HIP = 1091,
        GENERIC_CYCLING = 1152,
        CYCLING_CYCLING_COMPUTER = 1153,
        CYCLING_SPEED_SENSOR = 1154,
        CYCLING_CADENCE_SENSOR = 1155,
        CYCLING_POWER_SENSOR = 1156,
        CYCLING_SPEED_AND_CADENCE_SENSOR = 1157,
        PULSE_OXIMETER_GENERIC = 3136,
        PULSE_OXIMETER_FINGERTIP = 3137,
        PULSE_OXIMETER_WRIST_WORN = 3138,
        OUTDOOR_GENERIC = 5184,
        OUTDOOR_LOCATION_DISPLAY_DEVICE = 5185,
        OUTDOOR_LOCATION_AND_NAVIGATION_DISPLAY_DEVICE = 5186,
        OUTDOOR_LOCATION_POD = 5187,
        OUTDOOR_LOCATION_AND_NAVIGATION_POD = 5188,
    }

    /// <summary> Type Capability flags </summary>
    [Flags]
    public enum GAP_Flags
    {
        LE_LIMITED_DISCOVERABLE = 0x01,   // Limited Discoverable Mode
        LE_GENERAL_DISCOVERABLE = 0x02,   // General Discoverable Mode
        BREDR_NOT_SUPPORTED = 0x04,       // BR/EDR not supported
        SIMULTANEOUS_LE_BREDR_C = 0x08,   // Simultaneous LE and BR/EDR, Controller
        SIMULTANEOUS_LE_BREDR_H = 0x10,   // Simultaneous LE and BR/EDR, Host
    }

    /// <summary> Disconnect reason </summary>
    public enum GAP_TerminationReason
    {
        GAP_LL_SUPERVISION_TIMEOUT_TERM = 0x08,
        GAP_LL_PEER_REQUESTED_TERM = 0x13,
        GAP_LL_HOST_REQUESTED_TERM = 0x16,
        GAP_LL_CONTROL_PKT_TIMEOUT_TERM = 0x22,
        GAP_LL_CONTROL_PKT_INSTANT_PASSED_TERM = 0x28,
        GAP_LL_LSTO_VIOLATION_TERM = 0x3B,
        GAP_LL_MIC_FAILURE_TERM = 0x3D,
        GAP_LL_FAILED_TO_ESTABLISH = 0x3E,
    }

    /// <summary>
    /// Members after HCI_SUCCESS take implicit sequential values, so each code equals its position.
    /// Inserting, removing or reordering a member shifts every later value and breaks matching
    /// against controller status bytes.
    /// </summary>
    public enum HCIExt_StatusCodes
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
        /// The reserved placeholders keep the following members at their positions; removing one
        /// renumbers everything after it.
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
        /// <summary>
        /// As the last of an unbroken run from 0x00, this member has the value 0x3F.
        /// </summary>
        HCI_ERR_MAC_CONN_FAILED
    }
}
