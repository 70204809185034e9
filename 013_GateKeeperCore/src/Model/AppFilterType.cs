/*
 * Kinds of application filter rule, stored as fixed integer values.
 */
namespace GateKeeper.Core.Model
{
    public enum AppFilterType
    {
        Blacklist = 0,
        BlacklistFolder = 1,
        Whitelist = 2
    }
}
