namespace GateKeeper.API
{
    /// <summary>
    /// Never is value zero, so an unset field asks for no password.
    /// </summary>
    public enum RequirePassword
    {
        Never,          // Never ask for password in proximity
        Always,         // Always ask for password when Session locked
        AtLogin         // Only ask password at login just after display turns on
    }
}
