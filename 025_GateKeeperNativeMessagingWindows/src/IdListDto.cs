/*
 * Query for delete-credentials-bulk: credential ids, each checked as a GUID before anything is
 * sent.
 */
using System.Collections.Generic;

namespace GateKeeper.NativeMessaging.Windows
{
    public class IdListDto
    {
        public List<string> Ids { get; set; }
    }
}
