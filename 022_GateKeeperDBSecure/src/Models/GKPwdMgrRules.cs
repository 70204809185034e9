/*
 * Password-manager rule settings held as seven free-form strings. GKDBAccess seeds one instance
 * with every string null when the collection is empty.
 */
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKPwdMgrRules : IGKEntity
    {
        [BsonId]
        public Guid ID { get;set; } = Guid.NewGuid();

        public string UsernameMatchers { get; set; }

        public string UsernameExceptions { get; set; }

        public string PasswordMatchers { get; set; }

        public string PasswordExceptions { get; set; }

        public string OtpMatchers { get; set; }

        public string OtpExceptions { get; set; }

        public string ExcludeURLs { get; set; }
    }
}
