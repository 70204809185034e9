using System;

namespace GateKeeper.API
{
    /// <summary>
    /// Thrown when a call to the service's API fails; the cause, if any, is the inner exception.
    /// </summary>
    public class GKAPIException : Exception
    {
        public GKAPIException(string message) : base(message)
        {
        }

        public GKAPIException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
