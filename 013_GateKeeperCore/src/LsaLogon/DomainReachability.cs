using System;

namespace GateKeeper.Core.LsaLogon
{
    /// <summary>
    /// The domain controller found by the last successful DsGetDcName lookup.
    /// </summary>
    public class DomainReachability
    {
        public DateTime VerifiedAt { get; set; }
        public string DomainControllerName { get; set; }
        public string DomainControllerAddress { get; set; }
        public string DomainName { get; set; }
        public string DnsForestName { get; set; }
        public uint Flags { get; set; }
    }
}
