using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// Group identified by Guid. Name may be null.
    /// </summary>
    public class Group
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
