namespace GateKeeper.Common
{
    /// <summary>
    /// Windows turns off GateKeeper login: cp_Login refuses it and cp_Ping hides the prompt.
    /// AutoUnlock logs in on an empty PIN, and PIN requires one.
    /// </summary>
    public enum LoginOption
    {
        /// <summary>
        /// AutoUnlock is 0, so default(LoginOption) is AutoUnlock; Windows is 1, PIN is 2.
        /// </summary>
        AutoUnlock = 0,
        Windows,
        PIN,
        /// <summary>
        /// Logs in when a near key is clicked (or with the PIN).
        /// </summary>
        Touch,

        // The retail line's names for the same options: 037's service (DISABLED, FOB, AUTO, CLICK)
        // and 038's UI (Automatic, Touch; AUTO, WINDOWS, PIN).
        AUTO = AutoUnlock,
        Automatic = AutoUnlock,
        WINDOWS = Windows,
        DISABLED = Windows,
        FOB = PIN,
        CLICK = Touch
    }



}
