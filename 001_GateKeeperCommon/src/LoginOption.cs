namespace GateKeeper.Common
{
    public enum LoginOption
    {
        /// <summary>
        /// AutoUnlock is 0, so default(LoginOption) is AutoUnlock; Windows is 1, PIN is 2.
        /// </summary>
        AutoUnlock = 0,
        Windows,
        PIN
    }



}
