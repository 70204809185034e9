/*
 * Icon and message pair that pages return to report a status.
 */
namespace GateKeeper.CredentialProvider.Remote
{
    public class StatusInfo
    {
        public CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON Icon { get; set; }
        public string Text { get; set; }
    }
}
