using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// The user connected to this computer, as the service keeps and reports it.
    /// </summary>
    public class ConnectedUser : ConnectedInfo
    {
        public string EmployeeId { get; set; }
        public string HubIdpSessionId { get; set; }
        public int MotionConsecutiveCount { get; set; }
        public int MotionTotalCount { get; set; }
    }
}
