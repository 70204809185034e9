using System;

namespace GateKeeper.Service.Remote
{
    /// <summary>
    /// A session that the service follows: the Remote Desktop session, the tokens of the client
    /// machine's service for it, and when it last shook hands with that service.
    /// </summary>
    class NativeSessionInfo : SessionInfo
    {
        public NativeSessionInfo(SessionInfo session)
            : base(session.SessionID, session.ClientAddress, session.Username, session.Domain, session.ClientName)
        {
        }

        public DateTime LastHandshake { get; set; }
    }
}
