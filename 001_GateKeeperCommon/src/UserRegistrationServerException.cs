using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// The hub refused a user registration with its own code (for example 700, no active
    /// licences, or 701, licence limit reached).
    /// </summary>
    public class UserRegistrationServerException : Exception
    {
        public int Code { get; }

        public UserRegistrationServerException(int code, string message = null)
            : base(message ?? $"User registration refused by the hub ({code})")
        {
            Code = code;
        }
    }
}
