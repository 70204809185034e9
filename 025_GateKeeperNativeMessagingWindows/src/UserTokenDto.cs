/*
 * Query for user-token and verify-pin, which carries only the PIN string.
 */
namespace GateKeeper.NativeMessaging.Windows
{
    public class UserTokenDto
    {
        public string Pin { get; set; }
    }
}
