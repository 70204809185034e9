/*
 * User account details that DataService.GetUser deserializes from the GetCurrentUser response.
 */
using System;

namespace GateKeeper.AppDock.Windows.Models
{
    public class User
    {
        public Guid UserID { get; set; }
        public string UserName { get; set; }
        public DeviceType DeviceType { get; set; }
        public string SerialNumber { get; set; }
        public bool IsOTP { get; set; }
        public string Email { get; set; }
    }
}
