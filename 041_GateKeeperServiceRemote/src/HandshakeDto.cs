/*
 * Pairs a Guid Token with a DisconnectSession flag.
 */
using System;

namespace GateKeeper.Service.Remote
{
    internal class HandshakeDto
    {
        public Guid Token { get; set; }

        public bool DisconnectSession { get; set; }
    }
}
