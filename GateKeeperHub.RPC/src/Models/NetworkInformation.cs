using System;
using System.Collections.Generic;

namespace GateKeeperHub.RPC.Models;

public class NetworkInformation
{
    public uint Index { get; set; }
    public string AdapterType { get; set; }
    public string ConnectionId { get; set; }
    public string Description { get; set; }
    public string MacAddress { get; set; }
    public ushort ConnectionStatus { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// IPAddresses is a list while the other address fields are arrays. None has a default, so each
    /// may be null.
    /// </summary>
    public List<string> IPAddresses { get; set; }
    public string[] SubnetMasks { get; set; }
    public string[] DefaultGateways { get; set; }
    public bool IsDhcpEnabled { get; set; }
    public string DhcpServer { get; set; }
    public DateTime? DhcpLeaseObtained { get; set; }
    public DateTime? DhcpLeaseExpires { get; set; }
    public string DnsDomain { get; set; }
    public string[] DnsSuffixSearchOrder { get; set; }
    public string[] DnsServers { get; set; }
}
