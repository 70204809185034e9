// The helpers that the logon screen shares with the main client (011): AsyncRelayCommand and IAsyncRelayCommand,
// EmailHelper, and GateKeeperDeviceHelper (the phone-address and serial-number rules of registration).
global using GateKeeper.Client.Windows.Commands;
global using GateKeeper.Client.Windows.Helpers;
