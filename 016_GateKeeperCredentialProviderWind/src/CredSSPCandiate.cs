/*
 * Plain data holder pairing a user name and domain with a raw byte array.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    public class CredSSPCandiate
    {
        public string UserName { get; set; }
        public string Domain { get; set; }
        public byte[] OriginalBlob { get; set; }
    }
}
