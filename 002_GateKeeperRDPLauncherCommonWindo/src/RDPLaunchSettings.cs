/*
 * Carries the values for starting an RDP session: file location, server address and port, timeout,
 * and tagging values for domain and gateway.
 */
namespace GateKeeper.RDPLauncherCommon.Windows
{
    public class RDPLaunchSettings
    {
        public bool ValidateCredential { get; set; } = true;

        public string RdpFileLocation { get; set; }
        /// <summary>
        /// Port and timeout are held as strings; 3389 is the standard RDP port.
        /// </summary>
        public string ServerPort { get; set; } = "3389";
        public string ServerAddress { get; set; }
        public string Timeout { get; set; } = "10";

        // tagging information
        public string Domain { get; set; }
        public string DCAddress { get; set; }
        public string FQDN { get; set; }
        public string GatewayHostname { get; set; }
    }
}
