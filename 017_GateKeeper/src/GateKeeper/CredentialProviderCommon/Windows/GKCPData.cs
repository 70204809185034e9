/*
 * A mutable bag of session and machine details shared by reference: CredentialProviderBridge
 * writes Usage and CredSSPCandidate into it, so any holder of the same instance sees those
 * updates.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
namespace GateKeeper.CredentialProviderCommon.Windows
{
    public class GKCPData
    {
        public Architecture OSArchitecture { get; set; }
        public int SessionId { get; set; }
        public LoginScenario Usage { get; set; }
        public Bitmap Logo { get; set; }
        public CredSSPCandidate CredSSPCandidate { get; set; }
        public bool IsRemote { get; set; }
        public RdpHandlingMode RdpHandlingMode { get; set; }
        public string DomainOrWorkgroup { get; set; }
        public string OSVersion { get; set; }
    }
}
