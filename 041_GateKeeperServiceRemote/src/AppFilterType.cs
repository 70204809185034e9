/*
 * Three filter modes; unnumbered, so Blacklist is 0 and the default.
 */
namespace GateKeeper.Service.Remote
{
    public enum AppFilterType
    {
        Blacklist,
        BlacklistFolder,
        Whitelist
    }
}
