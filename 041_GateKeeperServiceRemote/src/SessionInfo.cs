/*
 * Describes one remote session. The ID, client address, user and domain are fixed at construction.
 * The disconnect flag, tokens and client name can change later. Two sessions match when the
 * address and ID are equal.
 */
using System;
using System.Net;

namespace GateKeeper.Service.Remote
{
    class SessionInfo
    {
        public int SessionID { get; private set; }
        public IPAddress ClientAddress { get; private set; }
        public string Username { get; private set; }
        public string Domain { get; private set; }
        public bool DisconnectSession { get; set; }
        public Guid SessionToken { get; set; }
        public Guid UserToken { get; set; }
        public string ClientName { get; set; }

        public SessionInfo(int sessionID, IPAddress clientAddress, string username, string domain, string clientName)
        {
            SessionID = sessionID;
            ClientAddress = clientAddress;
            Username = username;
            Domain = domain;
            ClientName = clientName;
        }

        public override string ToString()
        {
            // The tokens are left out of the text.
            return String.Format("({0}, {1}, {2}, {3}, {4}, {5})",
                SessionID, ClientName, ClientAddress, Username, Domain, DisconnectSession);
        }

        public bool IsSameSession(SessionInfo other)
        {
            // Username, domain and client name are ignored here. A null ClientAddress on this
            // object, or a null other, throws NullReferenceException.
            return ClientAddress.Equals(other.ClientAddress) && SessionID == other.SessionID;
        }
    }
}
