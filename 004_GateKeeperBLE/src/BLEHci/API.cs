using System;
using System.Collections.Generic;

namespace GateKeeper.BLE.BLEHci
{
    /// <summary> GAP parameter IDs </summary>
    internal enum GAP_ParamId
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

    /// <summary> Execute Write flags </summary>
    enum ATT_ExecuteWriteFlags
    {
        Cancel_all_prepared_writes = 0x00,
        Immediately_write_all_pending_prepared_values = 0x01
    }
    /// <summary> Find Information Response, Format </summary>
    enum ATT_FindInfoFormat
    {
        HANDLE_BT_UUID_TYPE__handles_and_16_bit_Bluetooth_UUIDs = 0x01,
        HANDLE_UUID_TYPE__handles_and_128_bit_UUIDs = 0x02
    };
    /// <summary> Advertisement and Scan Response Data format GAP_ADTypes </summary>
    enum GAP_AdTypes
    {
        GAP_ADTYPE_FLAGS = 0x01, // Discovery Mode
        GAP_ADTYPE_16BIT_MORE = 0x02, // Service UUID - More
        GAP_ADTYPE_16BIT_COMPLETE = 0x03, // Service UUID - Complete
        GAP_ADTYPE_32BIT_MORE = 0x04, // Service UUID - More
        GAP_ADTYPE_32BIT_COMPLETE = 0x05, // Service UUID - Complete
        GAP_ADTYPE_128BIT_MORE = 0x06, // Service UUID - More
        GAP_ADTYPE_128BIT_COMPLETE = 0x07, // Service UUID - Complete
        GAP_ADTYPE_LOCAL_NAME_SHORT = 0x08, // Shortened local name
        GAP_ADTYPE_LOCAL_NAME_COMPLETE = 0x09, // Complete local name
        GAP_ADTYPE_POWER_LEVEL = 0x0A, // TX Power Level: 0xXX: -127 to +127 dBm
        GAP_ADTYPE_OOB_CLASS_OF_DEVICE = 0x0D, // Simple Pairing OOB Tag: Class of device (3 octets)
        GAP_ADTYPE_OOB_SIMPLE_PAIRING_HASHC = 0x0E, // Simple Pairing OOB Tag: Simple Pairing Hash C (16 octets)
        GAP_ADTYPE_OOB_SIMPLE_PAIRING_RANDR = 0x0F, // Simple Pairing OOB Tag: Simple Pairing Randomizer R (16 octets)
        GAP_ADTYPE_SM_TK = 0x10, // Security Manager TK Value
        GAP_ADTYPE_SM_OOB_FLAG = 0x11, // Secutiry Manager OOB Flags
        GAP_ADTYPE_SLAVE_CONN_INTERVAL_RANGE = 0x12, // Min and Max values of the connection interval (2 octets Min, 2 octets Max) (0xFFFF indicates no conn interval min or max)
        GAP_ADTYPE_SIGNED_DATA = 0x13, // Signed Data field
        GAP_ADTYPE_SERVICES_LIST_16BIT = 0x14, // Service Solicitation: list of 16 bit Service UUIDs
        GAP_ADTYPE_SERVICES_LIST_128BIT = 0x15, // Service Solicitation: list of 128 bit Service UUID
        GAP_ADTYPE_SERVICE_DATA = 0x16, // Service Data
        GAP_ADTYPE_APPEARANCE = 0x19, // Appearance
        GAP_ADTYPE_ADVERTISING_INTERVAL = 0x1a, // Advertising Interval
        GAP_ADTYPE_MANUFACTURER_SPECIFIC = 0xFF, // Manufacturer Specific Data: first 2 octets contain the Company Identifier Code followed by the additional manufacturer specific data
    }

    /// <summary> Bluetooth address types </summary>
    enum GAP_AddrType
    {
        /// <summary> Public Device Address </summary>
        Public = 0,
        /// <summary> Random Device Address </summary>
        Static = 1,
        /// <summary> Random Non-Resolvable Private Address </summary>
        PrivateNonResolve = 2,
        /// <summary> Random Resolvable Private Address </summary>
        PrivateResolve = 3
    }

    /// <summary> Appearance When BLE device is in GAP Peripheral Role, it will send its appearance data to a GAP Central device when the GAP Central device initiates connection and service discovery. The appearance characteristic defines the representation of the device to the user as an icon type or string. It does not mean the physical appearance such as color, shape, etc. Type: uint16 Values: Type Subtype Category 0 - UNKNOWN 64 - Generic Phone 128 - Generic Computer 193 - Sports Watch 256 - Generic Clock 320 - Generic Display 384 - Generic Remote Control 448 - Generic Eye glasses 512 - Generic Tag 576 - Generic Keyring 640 - Generic Media Player 704 - Generic Barcode Scanner 768 - Generic Thermometer 769 - Thermometer: Ear 832 - Generic Heart rate Sensor 833 - Heart Rate Sensor: Heart Rate Belt 896 - Generic Blood Pressure 897 - Blood Pressure: Arm 898 - Blood Pressure: Wrist 960 - Human Interface Device (HID). 961 - Keyboard 962 - Mouse 963 - Joystick 964 - Gamepad 965 - Digitizer Tablet 966 - Card Reader 967 - Digital Pen 968 - Barcode Scanner 1024 - Generic Glucose Meter 1089 - Running Walking Sensor : In-Shoe 1090 - Running Walking Sensor : On-Shoe 1091 - Running Walking Sensor : On-Hip 1152 - Generic Cycling 1153 - Cycling : Cycling Computer 1154 - Cycling : Speed Sensor 1155 - Cycling : Cadence Sensor 1156 - Cycling : Power Sensor 1157 - Cycling : Speed and Cadence Sensor 3136 - Pulse Oximeter : Generic 3137 - Pulse Oximeter : Fingertip 3138 - Pulse Oximeter : Wrist Worn 5184 - Outdoor Sports Activity : Generic 5185 - Outdoor Sports Activity : Location Display Device 5186 - Outdoor Sports Activity : Location and Navigation Display Device 5187 - Outdoor Sports Activity : Location Pod 5188 - Outdoor Sports Activity : Location and Navigation Pod </summary>
    enum GAP_Appearance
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
    };

    /// <summary>
    /// Values are bit flags and can be combined: bonding with MITM is 0x05.
    /// </summary>
    enum GAP_AuthReq
    {
        Bonding = 0x01,	// Bonding requested
        Man_In_The_Middle = 0x04	// MITM requested (Authenticate stored keys)
    };

    /// <summary> CSRK authentication flag </summary>
    enum GAP_AuthenticatedCsrk
    {
        GAP_CSRK_NOT_AUTHENTICATED = 0x00,
        GAP_CSRK_AUTHENTICATED = 0x01,
    }

    /// <summary> Data Advertisement and Scan Response Type </summary>
    enum GAP_AvertAdType
    {
        GAPADVERT_SCAN_RSP_DATA = 0x00, // Set Scan response information
        GAPADVERT_ADVERTISEMENT_DATA = 0x01, // Set Advertisement information
    };

    /// <summary>
    /// Bond parameter IDs start at 0x0400, apart from the GAP parameter range above.
    /// </summary>
    enum GAP_BondParamId
    {
        GAPBOND_PAIRING_MODE = 0x0400,
        GAPBOND_INITIATE_WAIT = 0x0401,
        GAPBOND_MITM_PROTECTION = 0x0402,
        GAPBOND_IO_CAPABILITIES = 0x0403,
        GAPBOND_OOB_ENABLED = 0x0404,
        GAPBOND_OOB_DATA = 0x0405,
        GAPBOND_BONDING_ENABLED = 0x0406,
        GAPBOND_KEY_DIST_LIST = 0x0407,
        GAPBOND_DEFAULT_PASSCODE = 0x0408,
        GAPBOND_ERASE_ALLBONDS = 0x0409,
        GAPBOND_AUTO_FAIL_PAIRING = 0x040A,
        GAPBOND_AUTO_FAIL_REASON = 0x040B,
        GAPBOND_KEYSIZE = 0x040C,
    };


    /// <summary> Advertisement channel map Note: when using this value, it must be cast to the appropriate type, e.g. uint8, uint16, etc. </summary>
    enum GAP_ChannelMap
    {
        Channel_37 = 0,
        Channel_38 = 1,
        Channel_39 = 2,
    }

    /// <summary> Connection Handle 0xFFFE Device's current connection handle Setting this can change the connection handle on the connection endpoint 0xFFFF All active connections if available </summary>
    enum GAP_ConnHandle
    {
        Default = 0x0000,
        Init = 0xFFFE,
        All = 0xFFFF,
    };


    /// <summary> Type Discovery Mode </summary>
    enum GAP_DiscoveryMode
    {
        Nondiscoverable = 0x00,
        General = 0x01,
        Limited = 0x02,
        All = 0x03,
    };


    enum GAP_EnableDisable
    {
        Disable = 0x00,
        Enable = 0x01,
    }

    /// <summary> Advertisement Event Types </summary>
    enum GAP_EventType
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
    };

    /// <summary> Acceptor filter policies </summary>
    enum GAP_FilterPolicy
    {
        GAP_FILTER_POLICY_ALL = 0x00,        // No filtering
        GAP_FILTER_POLICY_WHITE_SCAN = 0x01, // Allow Scan Req from White List only. Allow Connect Req from Any
        GAP_FILTER_POLICY_WHITE_CON = 0x02,  // Allow Scan Req from Any.  Allow Connect Req from White List only.
        GAP_FILTER_POLICY_WHITE = 0x03       // Allow Scan Req from White List only.  Allow Connect Req from Whte List only.
    };

    /// <summary> Type Capability flags </summary>
    [Flags]
    enum GAP_Flags
    {
        LE_LIMITED_DISCOVERABLE = 0x01,   // Limited Discoverable Mode
        LE_GENERAL_DISCOVERABLE = 0x02,   // General Discoverable Mode
        BREDR_NOT_SUPPORTED = 0x04,       // BR/EDR not supported
        SIMULTANEOUS_LE_BREDR_C = 0x08,   // Simultaneous LE and BR/EDR, Controller
        SIMULTANEOUS_LE_BREDR_H = 0x10,   // Simultaneous LE and BR/EDR, Host
    }

    /// <summary> Input/output capabilities </summary>
    enum GAP_IOCaps
    {
        DisplayOnly = 0x00,
        DisplayYesNo = 0x01,
        KeyboardOnly = 0x02,
        NoInputNoOutput = 0x03,
        KeyboardDisplay = 0x04,
    }

    /// <summary>
    /// Each key type is one bit, so several can be combined by OR into a single distribution mask,
    /// such as 0x01 | 0x08 = 0x09.
    /// </summary>
    enum GAP_KeyDisk
    {
        Slave_Encryption_Key = 0x01,
        Slave_Identification_Key = 0x02,
        Slave_Signing_Key = 0x04,
        Master_Encryption_Key = 0x08,
        Master_Identification_Key = 0x10,
        Master_Signing_Key = 0x20,
    };

    /// <summary> Out-of-Band data flag. This is a STK generation method. </summary>
    enum GAP_OobDataFlag
    {
        Out_Of_Bounds_Data_Not_Available = 0,
        Out_Of_Bounds_Data_Available = 1,
    };

    /// <summary>
    /// Roles are bit flags, so a device can hold more than one, such as Peripheral plus
    /// Broadcaster, which is 0x05.
    /// </summary>
    [Flags]
    enum GAP_Profile
    {
        Broadcaster = 0x01,
        Observer = 0x02,
        Peripheral = 0x04,
        Central = 0x08
    }

    /// <summary> Used in GAP HCI extension SmpFailureType parameter </summary>
    enum GAP_SMPFailureTypes
    {
        SUCCESS = 0x00,
        SMP_PAIRING_FAILED_PASSKEY_ENTRY_FAILED = 0x01,
        SMP_PAIRING_FAILED_OOB_NOT_AVAIL = 0x02,
        SMP_PAIRING_FAILED_AUTH_REQ = 0x03,
        SMP_PAIRING_FAILED_CONFIRM_VALUE = 0x04,
        SMP_PAIRING_FAILED_NOT_SUPPORTED = 0x05,
        SMP_PAIRING_FAILED_ENC_KEY_SIZE = 0x06,
        SMP_PAIRING_FAILED_CMD_NOT_SUPPORTED = 0x07,
        SMP_PAIRING_FAILED_UNSPECIFIED = 0x08,
        SMP_PAIRING_FAILED_REPEATED_ATTEMPTS = 0x09,
        /// <summary>
        /// This value sits apart from the numbered pairing failures and is not in sequence with
        /// them.
        /// </summary>
        bleTimeout = 0x17
    }

    /// <summary> Disconnect reason </summary>
    enum GAP_TerminationReason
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

    enum GAP_TrueFalse
    {
        False = 0,
        True = 1,
    }

    enum GAP_UiInput
    {
        DONT_ASK_TO_INPUT_PASSCODE = 0,
        ASK_TO_INPUT_PASSCODE = 1,
    };

    enum GAP_UiOutput
    {
        DONT_DISPLAY_PASSCODE = 0,
        DISPLAY_PASSCODE = 1,
    }

    enum GAP_YesNo
    {
        No = 0x00,
        Yes = 0x01,
    }

    /// <summary> GATT Service UUIDs </summary>
    enum GATT_ServiceUUID
    {
        /// <summary>
        /// These are the 16-bit UUIDs used as the attribute type when finding primary and secondary
        /// services.
        /// </summary>
        PrimaryService = 0x2800,
        SecondaryService = 0x2801,
    };

    /// <summary> Attribute permissions </summary>
    enum GATT_Permissions
    {
        GATT_PERMIT_READ = 0x0001,
        GATT_PERMIT_WRITE = 0x0002,
        GATT_PERMIT_AUTHEN_READ = 0x0004,
        GATT_PERMIT_AUTHEN_WRITE = 0x0008,
        GATT_PERMIT_AUTHOR_READ = 0x0010,
        GATT_PERMIT_AUTHOR_WRITE = 0x0020,
    }
}
