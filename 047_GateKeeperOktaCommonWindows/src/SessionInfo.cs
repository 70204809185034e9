/*
 * Plain holder for a session's numeric id, its username and active flag.
 */
namespace GateKeeper.OktaCommon.Windows
{
    public class SessionInfo
    {
        public bool IsActive { get; set; }
        public uint SessionId { get; set; }
        public string Username { get; set; }
    }
}
