/*
 * Holds a numeric event code, user, device and credential IDs and string data; unset, EventCode is
 * 0.
 */
using System;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class DepositEventDto
    {
        public int EventCode { get; set; }
        public Guid UserID { get; set; }
        public Guid DeviceID { get; set; }
        public Guid CredentialID { get; set; }
        public string Data { get; set; }
    }
}
