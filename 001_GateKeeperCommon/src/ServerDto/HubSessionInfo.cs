/*
 * Plain holder of two settable strings, unset ones stay null, unvalidated.
 */
namespace GateKeeper.Common.ServerDto
{
    public class HubSessionInfo
    {
        public string HubUserToken { get; set; }
        public string HubIdpSessionId { get; set; }
    }

}
