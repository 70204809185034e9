/*
 * Plain settable data holding a user name, a domain and the byte blob carried with them.
 */
namespace GateKeeper.CredentialProviderCommon.Windows
{
    public class CredSSPCandidate
    {
        public string UserName { get; set; }
        public string Domain { get; set; }
        public byte[] OriginalBlob { get; set; }
    }
}
