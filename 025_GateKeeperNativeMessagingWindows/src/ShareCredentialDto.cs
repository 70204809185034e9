/*
 * Query for share-credential: Id is the credential and Ids the user ids.
 */
using System.Collections.Generic;

namespace GateKeeper.NativeMessaging.Windows
{
    public class ShareCredentialDto
    {
        public string Id { get; set; }
        public List<string> Ids { get; set; }
    }
}
