/*
 * Links a user, credential and device by Guid, and IsLogin stays false unless set.
 */
using System;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class ConnectCredentialDto
    {
        public Guid UserID { get; set; }
        public Guid CredentialID { get; set; }
        public Guid DeviceID { get; set; }
        public bool IsLogin { get; set; }
    }
}
