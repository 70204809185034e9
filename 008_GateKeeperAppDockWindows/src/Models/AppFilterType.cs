/*
 * Three filter kinds that each Applications entry carries in Type.
 */
namespace GateKeeper.AppDock.Windows.Models
{
    public enum AppFilterType
    {
        Blacklist,
        BlacklistFolder,
        Whitelist
    }
}
