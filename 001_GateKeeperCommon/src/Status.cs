using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Common
{
    /// <summary>
    /// The top level state of GateKeeper Server.
    /// </summary>
    public enum OperationalState
    { 
        /// <summary>
        /// The server is stopped and not monitoring for login requests
        /// </summary>
        Stopped,
        /// <summary>
        /// The server is running and monitoring for login requests
        /// </summary>
        Started,
        /// <summary>
        /// The server is suspended and not monitoring for login requests
        /// </summary>
        Suspended,
        /// <summary>
        /// The server is in a transitional state on its way to the <see cref="Stopped"/> state
        /// </summary>
        Stopping,
        /// <summary>
        /// The server is in a transitional state on its way to the <see cref="Started"/> state
        /// </summary>
        Starting,
        /// <summary>
        /// The server is in a transitional state on its way to the <see cref="Suspended"/> state
        /// </summary>
        Suspending,
        /// <summary>
        /// The server is in a transitional state on its way back to the <see cref="Started"/> state from the <see cref="Suspended"/> state
        /// </summary>
        Resuming,
        /// <summary>
        /// The name 026's NFCController gives to <see cref="Started"/>
        /// </summary>
        Running = Started
    }

    /// <summary>
    /// The status of connection between GateKeeper Client and GateKeeper Server.
    /// </summary>
    public enum ServerStatus
    {
        /// <summary>
        /// The client is not connected to the server
        /// </summary>
        [Display(Name = "NOT CONNECTED")]
        NotConnected,
        /// <summary>
        /// The client is connected to the server but is waiting for the server to approve the connection
        /// </summary>
        [Display(Name = "AWAITING APPROVAL")]
        AwaitingApproval,
        /// <summary>
        /// The client is connected to the server and all communication is functioning correctly
        /// </summary>
        [Display(Name = "CONNECTED")]
        Connected,
        /// <summary>
        /// The client needs to reset its pairing to a new server certificate
        /// </summary>
        [Display(Name = "AWAITING RESET")]
        ResetRequired,
        [Display(Name = "INITIALIZING")]
        Initializing,
        [Display(Name = "UNPROVISIONED")]
        Unprovisioned,
        [Display(Name = "REMOVED")]
        Removed,
        [Display(Name = "DISCONNECTED")]
        Disconnected,
        Online = Connected,
        Ready = Connected,
        Running = Connected
    }

    /// <summary>
    /// The current state of a card reader
    /// </summary>
    public enum ReaderState
    {
        /// <summary>
        /// The card reader is disconnected or otherwise unavailable
        /// </summary>
        Unavailable,
        /// <summary>
        /// The card reader is connected but no card is inserted
        /// </summary>
        NoCard,
        /// <summary>
        /// The card reader is connected and a card is inserted
        /// </summary>
        CardReady,
        /// <summary>
        /// 026's names for the same states: a reader not yet polled, no card, a card present
        /// </summary>
        Unknown = Unavailable,
        Inactive = NoCard,
        Active = CardReady
    }

    /// <summary>
    /// Whether a password must be entered alongside the card or token: never, on every sign-in and
    /// unlock, or only at the first logon.
    /// </summary>
    public enum RequirePassword
    {
        Never,
        Always,
        AtLogin,
        NoPasswordRequired = Never,
        ScreenLocked = Always
    }

    /// <summary>
    /// The operating system a client runs on; no numeric values are pinned, so reordering members
    /// changes their underlying integers.
    /// </summary>
    public enum OSType
    { 
        Windows,
        OSX,
        Linux
    }

    /// <summary>
    /// The available authentication mediums with Multifactor Authentication
    /// </summary>
    public enum OtpMethod
    { 
        /// <summary>
        /// Members take implicit values 0, 1 and 2, so stored or transmitted values depend on this
        /// order; append new methods rather than inserting.
        /// </summary>
        AuthenticatorApp,
        Sms,
        Email
    }

    /// <summary>
    /// Values are the raw 32-bit NTSTATUS codes returned by Windows logon calls, so the underlying
    /// type is uint to hold codes of 0xC0000000 and above without sign issues.
    /// </summary>
    public enum NTStatus : uint
    {
        /// <summary>
        /// Only this member means success; the failure and error codes below all have the high bits
        /// 0xC set, except the two low values and the sentinel.
        /// </summary>
        STATUS_SUCCESS = 0x00000000,

        /// <summary>
        /// A generic failure value of 1 rather than a Windows error-severity code, so a check on
        /// the 0xC high bits alone will not catch it.
        /// </summary>
        STATUS_FAILURE = 0x00000001,

        STATUS_NO_LOGON_SERVERS = 0xC000005E,
        STATUS_WRONG_PASSWORD = 0xC000006A,
        STATUS_ILL_FORMED_PASSWORD = 0xC000006B,
        STATUS_PASSWORD_RESTRICTION = 0xC000006C,
        STATUS_LOGON_FAILURE = 0xC000006D,
        STATUS_ACCOUNT_RESTRICTION = 0xC000006E,
        STATUS_INVALID_LOGON_HOURS = 0xC000006F,
        STATUS_INVALID_WORKSTATION = 0xC0000070,
        STATUS_PASSWORD_EXPIRED = 0xC0000071,
        STATUS_ACCOUNT_DISABLED = 0xC0000072,
        STATUS_PASSWORD_MUST_CHANGE = 0xC0000224,
        STATUS_INVALID_SERVER_STATE = 0xC00000DC,
        STATUS_TIME_DIFFERENCE_AT_DC = 0xC0000133,
        STATUS_LOGON_TYPE_NOT_GRANTED = 0xC000015B,
        STATUS_TRUSTED_DOMAIN_FAILURE = 0xC000018C,
        STATUS_NETLOGON_NOT_STARTED = 0xC0000192,
        STATUS_ACCOUNT_EXPIRED = 0xC0000193,
        STATUS_ACCOUNT_LOCKED_OUT = 0xC0000234,
        STATUS_UNFINISHED_CONTEXT_DELETED = 0xC00002EE,

        /// <summary>
        /// Returned when the named account does not exist, as distinct from a wrong password for an
        /// existing account.
        /// </summary>
        STATUS_NO_SUCH_USER = 0xC0000064,

        STATUS_NO_EAS_ON_FILE = 0xC0000052,
        STATUS_ACCESS_DENIED = 0xC0000022,
        /// <summary>
        /// Not a failure: the operation has not yet completed.
        /// </summary>
        STATUS_PENDING = 0x00000103,
        STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034,
        STATUS_INVALID_HANDLE = 0xC0000008,
        STATUS_INVALID_PARAMETER = 0xC000000D,
        STATUS_NONE_MAPPED = 0xC0000073,
        STATUS_NO_SUCH_LOGON_SESSION = 0xC000005F,
        STATUS_NO_SUCH_PACKAGE = 0xC00000FE,
        STATUS_INTERNAL_ERROR = 0xC00000E5,
        STATUS_NO_SUCH_DOMAIN = 0xC00000DF,
        STATUS_DOMAIN_TRUST_INCONSISTENT = 0xC000019C,
        STATUS_INVALID_PARAMETER_MIX = 0xC0000030,
        STATUS_INSUFFICIENT_RESOURCES = 0xC000009A,
        STATUS_NOT_SUPPORTED = 0xC00000BB,
        STATUS_TRUSTED_RELATIONSHIP_FAILURE = 0xC000018D,

        /// <summary>
        /// Smart card and PKINIT results, relevant when logging on with a card certificate.
        /// </summary>
        STATUS_SMARTCARD_LOGON_REQUIRED = 0xC00002FA,
        STATUS_PKINIT_FAILURE = 0xC0000320,
        STATUS_DOWNGRADE_DETECTED = 0xC0000388,
        STATUS_LOGON_SESSION_COLLISION = 0xC0000105,

        STATUS_INVALID_ACCOUNT_NAME = 0xC0000102,
        STATUS_INVALID_SUB_AUTHORITY = 0xC000007E,
        STATUS_NO_SUCH_PRIVILEGE = 0xC0000060,
        STATUS_INVALID_TOKEN = 0xC00000A9,
        STATUS_INVALID_INFO_CLASS = 0xC0000003,
        STATUS_DLL_INIT_FAILED = 0xC0000142,
        STATUS_NOT_LOGON_PROCESS = 0xC0000103,
        STATUS_BAD_VALIDATION_CLASS = 0xC00000A6,
        STATUS_REQUEST_NOT_ACCEPTED = 0xC00000D0,
        STATUS_NETWORK_UNREACHABLE = 0xC000023C,
        STATUS_INVALID_DOMAIN_ROLE = 0xC00000FD,
        STATUS_CANNOT_IMPERSONATE = 0xC000010A,
        STATUS_INVALID_WORKGROUP_NAME = 0xC00000E0,
        STATUS_UNKNOWN_REVISION = 0xC0000058,
        STATUS_REVISION_MISMATCH = 0xC0000059,
        STATUS_INVALID_OWNER = 0xC000005A,
        STATUS_PRIVILEGE_NOT_HELD = 0xC0000061,

        /// <summary>
        /// All bits set, outside every code above, so it can mark that no status has been received
        /// yet.
        /// </summary>
        STATUS_NONE = 0xFFFFFFFF
    };
}
