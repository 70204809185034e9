using System;
using System.Collections.Generic;

namespace GateKeeperHub.RPC.Contracts;

/// <summary>
/// A command the hub sends to an agent. Args carries the command's parameters by name (for
/// example "ServiceName", "SessionId"), each as text or JSON.
/// </summary>
public class HubRequest
{
    public Guid RequestId { get; set; }
    public RequestType RequestType { get; set; }
    public Dictionary<string, string> Args { get; set; } = new Dictionary<string, string>();
}
