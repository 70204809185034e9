/*
 * Carries user, credential and device Guids and a flag saying whether this is a login.
 */
namespace GateKeeper.Common.LocalServerDto {

    public class ConnectCredentialDto {
        public System.Guid UserID { get; set; }
        public System.Guid CredentialID { get; set; }
        public System.Guid DeviceID { get; set; }
        public bool IsLogin { get; set; }
    }

}
