/*
 * Query for share-users: an optional email, lower-cased before the user lookup.
 */
namespace GateKeeper.NativeMessaging.Windows
{
    public class ShareUserDto
    {
        public string Email { get; set; }
    }
}
