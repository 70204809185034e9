/*
 * Plain record of an event code with user, device and credential IDs and a Data string.
 */
namespace GateKeeper.AppDock.Windows.Models
{
    public class DepositEventDto
    {
        public int EventCode { get; set; }
        public string UserID { get; set; }
        public string DeviceID { get; set; }
        public string CredentialID { get; set; }
        public string Data { get; set; }
    }
}
