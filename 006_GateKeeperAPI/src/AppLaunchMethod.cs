/*
 * Defines the choices for the app launch setting; Disabled is the default zero value.
 */
namespace GateKeeper.API
{
    public enum AppLaunchMethod
    {
        Disabled,
        Login,
        Unlock
    }
}
