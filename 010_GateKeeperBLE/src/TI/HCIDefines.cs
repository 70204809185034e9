namespace GateKeeper.BLE.TI
{
	/// <summary>
	/// Every command the adapter sends: the parameter length, the opcode matched against command
	/// status events, and the whole packet as written to the port.
	/// </summary>
	public interface IHCISerializable
	{
		byte DataLength { get; }
		HCICmdOpcode OpCodeValue { get; }
		byte[] ToBytes();
	}

	/// <summary>
	/// First byte of every packet on the UART transport.
	/// </summary>
	public enum HCIPacketType : byte
	{
		Command = 0x01,
		AsyncData = 0x02,
		SyncData = 0x03,
		Event = 0x04
	}

	/// <summary>
	/// Fixed field sizes of the events.
	/// </summary>
	public static class HCIevent
	{
		public static class PacketBytes
		{
			public const int BTAddrLength = 6;
		}
	}

	/// <summary>
	/// Command opcodes, sent low byte first. Vendor GAP commands are 0xFE00 and up; GATT commands
	/// are 0xFD80 plus the ATT opcode, so ATT error and write replies name the request as 0xFD00
	/// plus that opcode.
	/// </summary>
	public enum HCICmdOpcode : ushort
	{
		HCIStatus_ReadLocalVersionInfo = 0x1001,
		HCIStatus_ReadBDADDR = 0x1009,
		HCIStatus_ReadRSSI = 0x1405,

		GATT_DiscCharsByUUID = 0xFD88,
		GATT_ReadCharValue = 0xFD8A,
		GATT_WriteCharValue = 0xFD92,
		GATT_WriteLong = 0xFD96,
		GATT_DiscAllChars = 0xFDB2,
		GATT_ReadUsingCharUUID = 0xFDB4,
		GATT_WriteNoRsp = 0xFDB6,

		GAP_DeviceInit = 0xFE00,
		GAP_DeviceDiscoveryRequest = 0xFE04,
		GAP_DeviceDiscoveryCancel = 0xFE05,
		GAP_EstablishLinkRequest = 0xFE09,
		GAP_TerminateLinkRequest = 0xFE0A,
		GAP_UpdateLinkParamReq = 0xFE11,
		GAP_SetParam = 0xFE30,
		UTIL_Reset = 0xFE80
	}

	/// <summary>
	/// Event code, the byte after the 0x04 packet type.
	/// </summary>
	public enum HCIEvtCode : byte
	{
		HCI_CommandCompleteEvent = 0x0E,
		HCI_NumberOfCompletedPacketsEvent = 0x13,
		HCI_LE_ExtEvent = 0xFF
	}

	/// <summary>
	/// Vendor event opcode, the first two bytes (low first) of a 0xFF event's payload.
	/// </summary>
	public enum HCIEvtOpCode : ushort
	{
		ATT_ErrorRsp = 0x0501,
		ATT_ReadByTypeRsp = 0x0509,
		ATT_ReadRsp = 0x050B,
		ATT_WriteRsp = 0x0513,
		ATT_PrepareWriteRsp = 0x0517,
		ATT_ExecuteWriteRsp = 0x0519,
		ATT_HandleValueNotification = 0x051B,

		GAP_DeviceInitDone = 0x0600,
		GAP_DeviceDiscoveryDone = 0x0601,
		GAP_EstablishLink = 0x0605,
		GAP_TerminateLink = 0x0606,
		GAP_DeviceInformation = 0x060D,
		GAP_HCI_ExtentionCommandStatus = 0x067F
	}

	/// <summary>
	/// Status byte of events. SUCCESS and bleSuccess are both used for 0.
	/// </summary>
	public enum HCI_StatusCodes : byte
	{
		SUCCESS = 0x00,
		bleSuccess = 0x00,
		bleAlreadyInRequestedMode = 0x11,
		bleProcedureComplete = 0x1A
	}

	/// <summary>
	/// ATT error codes carried by error and write replies.
	/// </summary>
	public enum HCI_ErrorRspCodes : byte
	{
		InvalidHandle = 0x01,
		ReadNotPermitted = 0x02,
		WriteNotPermitted = 0x03,
		InvalidPDU = 0x04,
		InsufficientAuthentication = 0x05,
		RequestNotSupported = 0x06,
		InvalidOffset = 0x07,
		InsufficientAuthorization = 0x08,
		PrepareQueueFull = 0x09,
		AttributeNotFound = 0x0A,
		AttributeNotLong = 0x0B,
		InsufficientEncryptionKeySize = 0x0C,
		InvalidAttributeValueLength = 0x0D,
		UnlikelyError = 0x0E,
		InsufficientEncryption = 0x0F,
		UnsupportedGroupType = 0x10,
		InsufficientResources = 0x11
	}
}
