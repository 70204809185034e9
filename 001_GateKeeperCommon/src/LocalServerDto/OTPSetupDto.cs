/*
 * Groups a user ID, email, secret, Base64 string and code for OTP setup.
 */
using System;

namespace GateKeeper.Common.LocalServerDto
{
    public class OTPSetupDto
    {
        public Guid UserId { get; set; }
        public string Email { get; set; }
        public string Secret { get; set; }
        public string Base64 { get; set; }
        public string Code { get; set; }
    }
}
