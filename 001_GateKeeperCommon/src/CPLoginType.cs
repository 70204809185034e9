namespace GateKeeper.Common
{
    /// <summary>
    /// The sign-in page the credential provider opens with.
    /// </summary>
    public enum CPLoginType
    {
        AutoLogin,
        KeyLogin,
        ManualSmartcard,
        TokenLogin,
        Windows
    }
}
