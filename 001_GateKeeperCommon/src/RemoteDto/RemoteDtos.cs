using System;
using System.Collections.Generic;

namespace GateKeeper.Common.RemoteDto
{
    /// <summary>
    /// One API call relayed from a remote host: the controller and function to run, with one
    /// argument (often JSON), the user token and the session token of a v2 handshake.
    /// </summary>
    public class ExecuteAPIDto
    {
        public string ComputerName { get; set; }
        public string ControllerName { get; set; }
        public string FunctionName { get; set; }
        public string Arg0 { get; set; }
        public Guid? Token { get; set; }
        public Guid SessionToken { get; set; }
    }

    /// <summary>
    /// The answer to a remote host's handshake.
    /// </summary>
    public class HandshakeDto
    {
        public Guid Token { get; set; }
        public bool DisconnectSession { get; set; }
        public bool HasUser { get; set; }
        public DateTime SyncTime { get; set; }
    }

    public class AppFilterDto
    {
        public string Value { get; set; }
        public AppFilterType Type { get; set; }
    }

    public class ShouldShowWindowDto
    {
        public string ProcessName { get; set; }
        public string ProcessPath { get; set; }
    }

    public class GuidList
    {
        public List<Guid> Ids;
    }
}
