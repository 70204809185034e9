using System;

namespace GateKeeper.API
{
    /// <summary>
    /// A user as the API reports it. DeviceType carries the service's device type as a number.
    /// </summary>
    public class UserInfo
    {
        public Guid ID { get; set; }
        public string DisplayName { get; set; }
        public string DeviceAddress { get; set; }
        public string DeviceSerial { get; set; }
        public int DeviceType { get; set; }
        public string Email { get; set; }
        public string EmployeeId { get; set; }
    }
}
