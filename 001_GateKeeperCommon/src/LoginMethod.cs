namespace GateKeeper.Common
{
    /// <summary>
    /// How a user signs in.
    /// </summary>
    public enum LoginMethod
    {
        Default,            // Uses Windows Default login method
        Pin,                //  Uses the traditional Pin Method for user authentication
        Auto,            // Automatically sends username/password input to logon
        Touch,           //  Single touch ( and RFID tap) for login
        Quick,
        None,
        Badge,
        NFC,
        PIN = Pin,
        Manual = Default,
        TouchLogin = Touch,
        QuickReturn = Quick
    }
}
