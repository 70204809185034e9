/*
 * One application filter: Value is a file name or a folder path, as set by Type.
 */
using GateKeeper.Common;
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKAppFilter : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public string Value { get; set; }

        public AppFilterType Type { get; set; }

    }
}
