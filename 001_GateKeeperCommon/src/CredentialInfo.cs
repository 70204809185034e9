/*
 * Carries credentials and login flags for a key, with a copy constructor for field-by-field
 * duplicates.
 */
using System;

namespace GateKeeper.Common
{
    public class CredentialInfo
    {
        public String Address { get; set; }
        public String DisplayName { get; set; }
        public String Username { get; set; }
        public String Domain { get; set; }
        public String Password { get; set; }
        public String PIN { get; set; }
        public Boolean AutoLogin { get; set; }

        public CredentialInfo() { }

        /// <summary>
        /// The other object must not be null; strings are immutable, so reassigning a field on
        /// either copy leaves the other unchanged.
        /// </summary>
        public CredentialInfo(CredentialInfo other)
        {
            Address = other.Address;
            DisplayName = other.DisplayName;
            Username = other.Username;
            Domain = other.Domain;
            Password = other.Password;
            PIN = other.PIN;
            AutoLogin = other.AutoLogin;
        }
    }
}
