/*
 * A server-side group identified by Id, with an optional name.
 */
using System;

namespace GateKeeper.Common.ServerDto
{
    public class GroupDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
