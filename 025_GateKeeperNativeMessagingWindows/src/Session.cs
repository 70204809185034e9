/*
 * Session id and user name of the host process, returned by new-session-user.
 */
namespace GateKeeper.NativeMessaging.Windows
{
    public class Session
    {
        public int SessionID { get; set; }
        public string Username { get; set; }
    }
}
