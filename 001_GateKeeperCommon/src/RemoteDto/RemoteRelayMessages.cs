using System;

namespace GateKeeper.Common.RemoteDto
{
    /// <summary>
    /// The answer to a relayed API call, as the client machine's service (RemoteServer) sends it
    /// back to the remote host (GateKeeper.Service.Remote).
    /// </summary>
    public class CustomHttpResponseMessage
    {
        public System.Net.HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public bool IsSuccessStatusCode { get; set; }
        public string HttpStringContent { get; set; }
    }

    /// <summary>
    /// The v2 handshake a remote host sends on the token port: its name, and the session token
    /// that its API calls then carry.
    /// </summary>
    public class RemoteHandshakeRequest
    {
        public string MachineName { get; set; }
        public int Version { get; set; }
        public Guid SessionToken { get; set; }
    }
}
