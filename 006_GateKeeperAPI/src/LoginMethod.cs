namespace GateKeeper.API
{
    /// <summary>
    /// Default is value zero, so an unset LoginMethod falls back to the Windows login.
    /// </summary>
    public enum LoginMethod
    {
        Default,            // Uses Windows Default login method
        Pin,                //  Uses the traditional Pin Method for user authentication
        Auto,            // Automatically sends username/password input to logon
        Touch,           //  Single touch ( and RFID tap) for login
        Quick,
    }
}
