// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
namespace HandyControl.Tools
{
    public static class Logger
    {
        public static void Debug(string message)
        {
        }
    }
}
