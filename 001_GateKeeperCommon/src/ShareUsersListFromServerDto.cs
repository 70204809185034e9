/*
 * A server user record with ID, name, email and group list.
 */
using GateKeeper.Common.ServerDto;
using System;
using System.Collections.Generic;

namespace GateKeeper.Common
{
    public class ShareUsersListFromServerDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// Not initialized; null until set.
        /// </summary>
        public List<GroupDto> Groups { get; set; }
    }
}
