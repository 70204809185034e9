/*
 * Query for use-credential: credential id, user id and computer name, plus a token field.
 */
namespace GateKeeper.NativeMessaging.Windows
{
    public class UseCredentialDto
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string ComputerName { get; set; }
        public string Token { get; set; }
    }
}
