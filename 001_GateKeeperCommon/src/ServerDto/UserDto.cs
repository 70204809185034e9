using System;
using System.Collections.Generic;

namespace GateKeeper.Common.ServerDto
{
    /// <summary>
    /// A hub user found by e-mail, as offered for sharing credentials.
    /// </summary>
    public class UserDto
    {
        public Guid GatekeeperUserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public List<GroupDto> Groups { get; set; }
    }
}
