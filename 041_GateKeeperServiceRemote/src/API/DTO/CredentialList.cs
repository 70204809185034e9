/*
 * Declares plain data shapes for JSON payloads; the credentials controller binds
 * UpdateCredentialDto and GuidList from request bodies.
 */
using GateKeeper.API;
using System;
using System.Collections.Generic;

namespace GateKeeper.Service.Remote.API.DTO
{
    internal class HandshakeDto
    {
        public Guid Token { get; set; }
        public bool DisconnectSession { get; set; }
    }

    public class UpdateCredentialDto
    {
        public string ID { get; set; }
        public int Type { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Data { get; set; }
        public bool Validate { get; set; }
    }

    public class GuidList
    {
        /// <summary>
        /// Ids is a public field, not a property; Json.NET still binds it, so a body such as
        /// {"Ids":[...]} fills it.
        /// </summary>
        public List<Guid> Ids;
    }

    public class ShouldShowWindowDto
    {
        public String ProcessName { get; set; }
        public String ProcessPath { get; set; }
    }
}
