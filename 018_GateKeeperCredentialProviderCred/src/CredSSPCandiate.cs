/*
 * Plain data holder pairing a user name and domain with a raw byte array.
 */
using System;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public class CredSSPCandiate
    {
        public String UserName { get; set; }
        public String Domain { get; set; }
        public byte[] OriginalBlob { get; set; }
    }
}
