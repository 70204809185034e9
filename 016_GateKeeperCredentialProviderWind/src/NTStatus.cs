/*
 * Lists NTSTATUS codes as explicit unsigned values, so the 0xC0000000-range error codes fit
 * without casts, and lookups by value work whatever the member order.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// To pass one to ReportResult, which takes a signed int, it must be cast, and codes with the
    /// top bit set become negative: 0xC000006D is 3221225581, which becomes -1073741715 after
    /// subtracting 4294967296.
    /// </summary>
    public enum NTStatus : uint
    {
        STATUS_SUCCESS = 0,
        STATUS_FAILURE = 1,
        STATUS_NO_LOGON_SERVERS = 0XC000005E,
        STATUS_WRONG_PASSWORD = 0XC000006A,
        STATUS_ILL_FORMED_PASSWORD = 0XC000006B,
        STATUS_PASSWORD_RESTRICTION = 0XC000006C,
        STATUS_LOGON_FAILURE = 0XC000006D,
        STATUS_ACCOUNT_RESTRICTION = 0XC000006E,
        STATUS_INVALID_LOGON_HOURS = 0XC000006F,
        STATUS_INVALID_WORKSTATION = 0XC0000070,
        STATUS_PASSWORD_EXPIRED = 0XC0000071,
        STATUS_ACCOUNT_DISABLED = 0XC0000072,
        STATUS_PASSWORD_MUST_CHANGE = 0XC0000224,
        STATUS_INVALID_SERVER_STATE = 0XC00000DC,
        STATUS_TIME_DIFFERENCE_AT_DC = 0XC0000133,
        STATUS_LOGON_TYPE_NOT_GRANTED = 0XC000015B,
        STATUS_TRUSTED_DOMAIN_FAILURE = 0XC000018C,
        STATUS_NETLOGON_NOT_STARTED = 0XC0000192,
        STATUS_ACCOUNT_EXPIRED = 0XC0000193,
        STATUS_ACCOUNT_LOCKED_OUT = 0XC0000234,
        STATUS_UNFINISHED_CONTEXT_DELETED = 0XC00002EE,
        STATUS_NO_SUCH_USER = 0XC0000064,
        STATUS_NO_EAS_ON_FILE = 0xC0000052,
        STATUS_ACCESS_DENIED = 0xC0000022
    }
}
