using System;

namespace GateKeeper.API
{
    /// <summary>
    /// A remote session on the host, as the remote service lists it.
    /// </summary>
    public class ActiveSessionInfo
    {
        public int SessionID { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string ClientName { get; set; }
        public Guid SessionToken { get; set; }
    }
}
