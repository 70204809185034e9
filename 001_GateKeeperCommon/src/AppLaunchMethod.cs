namespace GateKeeper.Common
{
    /// <summary>
    /// When the user's applications are launched. None is Disabled; Automatic launches them at login.
    /// </summary>
    public enum AppLaunchMethod
    {
        Disabled,
        Login,
        Unlock,
        None = Disabled,
        Automatic = Login
    }
}
