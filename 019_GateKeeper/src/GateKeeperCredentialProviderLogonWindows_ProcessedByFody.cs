/// <summary>
/// Holds two version string constants for the tools named by its fields.
/// </summary>
internal class GateKeeperCredentialProviderLogonWindows_ProcessedByFody
{
    internal const string FodyVersion = "6.8.2.0";
    internal const string Costura = "6.0.0";
}
