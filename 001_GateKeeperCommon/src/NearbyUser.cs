/*
 * Declares FindCredentialsResponseCredential, which adds nothing to its base, and NearbyUser, a
 * user seen through a device.
 */
using System;

namespace GateKeeper.Common
{
    public class FindCredentialsResponseCredential : FindCredentialsResponseCredentialBase
    {
    }
    public class NearbyUser
    {
        public Guid ID { get; set; }
        public string? DeviceAddress { get; set; }
        public string? DisplayName { get; set; }
        public string? DeviceSerial { get; set; }
        public DeviceType DeviceType { get; set; }
        public string? Email { get; set; }
        public string? EmployeeId { get; set; }

        public override string ToString()
        {
            // Joins name, address, type, serial and ID with commas; null strings print as empty,
            // leaving adjacent commas.
            return $"{DisplayName}, {DeviceAddress}, {DeviceType.ToString()}, {DeviceSerial}, {ID.ToString()}";
        }
    }
}
