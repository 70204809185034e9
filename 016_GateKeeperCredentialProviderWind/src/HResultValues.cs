/*
 * Defines HRESULT constants; unchecked casts turn hex codes above int.MaxValue into the negative
 * ints that the PreserveSig methods return.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    public static class HResultValues
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
    }
}
