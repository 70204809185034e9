// The oldest HCI stack (004's BLEHci) names the HCI values that GateKeeper.BLE defines in GateKeeper.BLE.TI.
global using HCICmdOpcode = GateKeeper.BLE.TI.HCICmdOpcode;
global using HCIEvtCode = GateKeeper.BLE.TI.HCIEvtCode;
global using HCIEvtOpCode = GateKeeper.BLE.TI.HCIEvtOpCode;
global using HCI_StatusCodes = GateKeeper.BLE.TI.HCI_StatusCodes;
global using HCI_ErrorRspCodes = GateKeeper.BLE.TI.HCI_ErrorRspCodes;
global using HCIPktType = GateKeeper.BLE.TI.HCIPacketType;
