/*
 * Query shape for delete-credential and decrypt-credential: a single credential id string.
 */
namespace GateKeeper.NativeMessaging.Windows
{
    public class IdDto
    {
        public string Id { get; set; }
    }
}
