/*
 * Carries the answer to a ping as settable properties: the four flags start false, both message
 * strings start null, and the login type is left at its default until set.
 */
namespace GateKeeper.Common {

    public class CPPingResponse {
        public bool Quick { get; set; } = false;
        public bool RequirePassword { get; set; } = false;
        public bool VerifyCredential { get; set; } = false;
        public bool Show { get; set; } = false;
        public string Message { get; set; }
        public string LicenseMessage { get; set; } = null;
        public CPLoginType LoginType { get; set; }
    }

}
