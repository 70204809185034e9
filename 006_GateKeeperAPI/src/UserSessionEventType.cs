/*
 * Distinguishes connected from disconnected session events; Connected is the default zero value.
 */
namespace GateKeeper.API
{
    public enum UserSessionEventType
    {
        Connected,
        Disconnected,
    }
}
