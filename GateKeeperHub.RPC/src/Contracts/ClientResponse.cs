using System;

namespace GateKeeperHub.RPC.Contracts;

/// <summary>
/// An agent's answer to a HubRequest: the same RequestId, and the result as JSON text (empty when
/// the request failed).
/// </summary>
public class ClientResponse
{
    public Guid RequestId { get; set; }
    public string Data { get; set; }
}
