using System;

namespace GateKeeper.BLE.TI
{
	/// <summary>
	/// Advertising data type codes from the Bluetooth GAP assigned numbers.
	/// </summary>
	public enum GAP_AdTypes
	{
		GAP_ADTYPE_FLAGS = 0x01,// Discovery Mode: @ref GAP_ADTYPE_FLAGS_MODES
		GAP_ADTYPE_16BIT_MORE = 0x02,// Service UUID code
		GAP_ADTYPE_16BIT_COMPLETE = 0x03, // Service UUID code
		GAP_ADTYPE_32BIT_MORE = 0x04,// Service UUID code
		GAP_ADTYPE_32BIT_COMPLETE = 0x05,// Service UUID code
		GAP_ADTYPE_128BIT_MORE = 0x06,// Service UUID code
		GAP_ADTYPE_128BIT_COMPLETE = 0x07,// Service UUID code
		GAP_ADTYPE_LOCAL_NAME_SHORT = 0x08,// Shortened local name
		GAP_ADTYPE_LOCAL_NAME_COMPLETE = 0x09,// Complete local name
		GAP_ADTYPE_POWER_LEVEL = 0x0A,// TX Power Level: 0xXX: -127 to +127 dBm
		GAP_ADTYPE_OOB_CLASS_OF_DEVICE = 0x0D,// Class of device
		GAP_ADTYPE_OOB_SIMPLE_PAIRING_HASHC = 0x0E,// Simple Pairing Hash C
		GAP_ADTYPE_OOB_SIMPLE_PAIRING_RANDR = 0x0F,// Simple Pairing Randomizer R
		GAP_ADTYPE_SM_TK = 0x10,// Security Manager TK Value
		GAP_ADTYPE_SM_OOB_FLAG = 0x11,// Secutiry Manager OOB Flags
		GAP_ADTYPE_SLAVE_CONN_INTERVAL_RANGE = 0x12,// Min and Max values of the connection interval (2 octets Min, 2 octets Max) (0xFFFF indicates no conn interval min or max)
		GAP_ADTYPE_SIGNED_DATA = 0x13,// Signed Data field
		GAP_ADTYPE_SERVICES_LIST_16BIT = 0x14,// Service UUID code
		GAP_ADTYPE_SERVICES_LIST_128BIT = 0x15,// Service UUID code
		GAP_ADTYPE_SERVICE_DATA = 0x16,// Service Data - service UUID code and data
		GAP_ADTYPE_APPEARANCE = 0x19,// GAP_APPEARE_XXXXXX
		GAP_ADTYPE_MANUFACTURER_SPECIFIC = 0xFF // Manufacturer Specific Data: first 2 octets contain the Company Identifier Code
	}

	/// <summary>
	/// Format field of a Find Information response: pairs with 16-bit or with 128-bit UUIDs.
	/// </summary>
	public enum ATT_FindInfoFormat
	{
		HANDLE_BT_UUID_TYPE__handles_and_16_bit_Bluetooth_UUIDs = 0x0001,
		HANDLE_UUID_TYPE__handles_and_128_bit_UUIDs = 0x0002
	}

	/// <summary>
	/// Flags for Execute Write: discard or commit all queued prepared writes.
	/// </summary>
	public enum ATT_ExecuteWriteFlags
	{
		Cancel_all_prepared_writes = 0x00,
		Immediately_write_all_pending_prepared_values = 0x01
	}

	/// <summary>
	/// Values 0 to 3 by declaration order; reordering changes the numbers used.
	/// </summary>
	public enum GAP_AddrType
	{
		/**< Public Device Address      */
		Public,
		/**< Static Device Address      */
		Static,
		/**< Non-Resolvable Private Address */
		PrivateNonResolve,
		/**< Resolvable Private Address     */
		PrivateResolve,
		/**< Identity address of a phone that advertises with a resolvable private address (Connect's iPhone flag) */
		Identity = PrivateResolve,
	}

}
