/*
 * An exception type built from a message, or a message and an inner exception.
 */
namespace GateKeeper.Common
{
    public class GKException : System.Exception
    {
        public GKException(string message)
            : base(message)
        {

        }

        public GKException(string message, System.Exception inner): base(message, inner) { }
    }
}
