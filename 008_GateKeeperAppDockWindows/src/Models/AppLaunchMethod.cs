/*
 * Two-state switch held in Settings as its AppLaunchMethod value.
 */
namespace GateKeeper.AppDock.Windows.Models
{
    public enum AppLaunchMethod
    {
        Disabled,
        Enabled
    }
}
