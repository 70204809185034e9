/*
 * Two login shapes: one with ID, PIN, CredUI flag, email and code, and one with only a PIN.
 */
using System;

namespace GateKeeper.Common.LocalServerDto
{
    public class LoginDto
    {
        public Guid ID { get; set; }
        public string PIN { get; set; }
        public bool CredUI { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }
    }

    public class LoginAnyDto
    {
        public string PIN { get; set; }
    }
}
