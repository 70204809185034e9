using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.Common
{
    /// <summary>
    /// What the credential providers ask of the machine they run on, and how a logon's NTSTATUS
    /// becomes a LoginResult and the status shown under the tile. It lives with the providers'
    /// common library because its answers are that library's types.
    /// </summary>
    public static class GenericHelper
    {
        private const uint STATUS_NO_EAS_ON_FILE = 0xC0000052;
        private const uint STATUS_NO_LOGON_SERVERS = 0xC000005E;
        private const uint STATUS_NO_SUCH_USER = 0xC0000064;
        private const uint STATUS_WRONG_PASSWORD = 0xC000006A;
        private const uint STATUS_ILL_FORMED_PASSWORD = 0xC000006B;
        private const uint STATUS_PASSWORD_RESTRICTION = 0xC000006C;
        private const uint STATUS_LOGON_FAILURE = 0xC000006D;
        private const uint STATUS_ACCOUNT_RESTRICTION = 0xC000006E;
        private const uint STATUS_INVALID_LOGON_HOURS = 0xC000006F;
        private const uint STATUS_INVALID_WORKSTATION = 0xC0000070;
        private const uint STATUS_PASSWORD_EXPIRED = 0xC0000071;
        private const uint STATUS_ACCOUNT_DISABLED = 0xC0000072;
        private const uint STATUS_ACCESS_DENIED = 0xC0000022;
        private const uint STATUS_INVALID_SERVER_STATE = 0xC00000DC;
        private const uint STATUS_TIME_DIFFERENCE_AT_DC = 0xC0000133;
        private const uint STATUS_LOGON_TYPE_NOT_GRANTED = 0xC000015B;
        private const uint STATUS_TRUSTED_DOMAIN_FAILURE = 0xC000018C;
        private const uint STATUS_NETLOGON_NOT_STARTED = 0xC0000192;
        private const uint STATUS_ACCOUNT_EXPIRED = 0xC0000193;
        private const uint STATUS_PASSWORD_MUST_CHANGE = 0xC0000224;
        private const uint STATUS_ACCOUNT_LOCKED_OUT = 0xC0000234;
        private const uint STATUS_UNFINISHED_CONTEXT_DELETED = 0xC00002EE;

        public static Architecture GetOSArchitecture() => RuntimeInformation.OSArchitecture;

        public static string GetOSVersion() => RuntimeInformation.OSDescription;

        /// <summary>
        /// The domain that this computer's logons go to: the joined domain, "AzureAD" on an Entra ID join, or,
        /// in a workgroup, the computer itself.
        /// </summary>
        public static string GetDomainOrWorkgroup() => MachineDomainUtilities.GetEnrollmentDomain();

        /// <summary>
        /// The Windows session of the host process (LogonUI or the CredUI broker).
        /// </summary>
        public static int GetSessionId() => Process.GetCurrentProcess().SessionId;

        /// <summary>
        /// The tile's logo. The product's artwork is not in the tree: a blank placeholder.
        /// </summary>
        public static Bitmap GetLogo() => new Bitmap(128, 128);

        /// <summary>
        /// A CredUI prompt runs as the signed-in user, in the CredUI broker or consent; LogonUI,
        /// which hosts the logon and unlock screens, runs as LocalSystem. Mono has no Windows
        /// accounts: there every host counts as a CredUI one.
        /// </summary>
        public static bool GetIsCredUI() =>
            Environment.OSVersion.Platform != PlatformID.Win32NT || !System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem;

        /// <summary>
        /// Whether two domain names name the same domain: case aside, a NetBIOS name matches the
        /// first label of a DNS name, and an empty name or "." is this computer.
        /// </summary>
        public static bool IsDomainEquivalent(string first, string second)
        {
            string Normalize(string domain) =>
                (string.IsNullOrEmpty(domain) || domain == "." ? Environment.MachineName : domain.Split('.')[0]).ToUpperInvariant();
            return Normalize(first) == Normalize(second);
        }

        /// <summary>
        /// The NTSTATUS and sub-status that the logon host hands to ReportResult.
        /// </summary>
        public static LoginResult MapCPStatusToLoginResult(uint ntsStatus, uint ntsSubstatus)
        {
            if (ntsStatus == 0 && ntsSubstatus == 0)
                return LoginResult.Success;
            if (ntsStatus == STATUS_LOGON_FAILURE && ntsSubstatus == 0)
                return LoginResult.InvalidCredential;
            if ((ntsStatus == STATUS_PASSWORD_MUST_CHANGE && ntsSubstatus == 0) || (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_PASSWORD_EXPIRED))
                return LoginResult.PasswordExpired;
            if (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_INVALID_LOGON_HOURS)
                return LoginResult.InvalidLogonHours;
            if (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_INVALID_WORKSTATION)
                return LoginResult.InvalidWorkstation;
            if (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_ACCOUNT_DISABLED)
                return LoginResult.AccountDisabled;
            switch (ntsStatus)
            {
                case STATUS_WRONG_PASSWORD: return LoginResult.PasswordUpdateWrongPassword;
                case STATUS_ILL_FORMED_PASSWORD: return LoginResult.PasswordUpdateIllFormed;
                case STATUS_PASSWORD_RESTRICTION: return LoginResult.PasswordUpdateRestriction;
                case STATUS_NO_SUCH_USER: return LoginResult.NoSuchUser;
                case STATUS_INVALID_SERVER_STATE: return LoginResult.InvalidServerState;
                case STATUS_TIME_DIFFERENCE_AT_DC: return LoginResult.TimeDifferenceAtDC;
                case STATUS_LOGON_TYPE_NOT_GRANTED: return LoginResult.LogonTypeNotGranted;
                case STATUS_TRUSTED_DOMAIN_FAILURE: return LoginResult.TrustedDomainFailure;
                case STATUS_NETLOGON_NOT_STARTED: return LoginResult.NetlogonNotStarted;
                case STATUS_ACCOUNT_EXPIRED: return LoginResult.AccountExpired;
                case STATUS_ACCOUNT_LOCKED_OUT: return LoginResult.AccountLockedOut;
                case STATUS_UNFINISHED_CONTEXT_DELETED: return LoginResult.UnfinishedContextDeleted;
                case STATUS_NO_EAS_ON_FILE: return LoginResult.UnableToAccessExtendedAttributes;
                case STATUS_NO_LOGON_SERVERS: return LoginResult.NoLogonServers;
                case STATUS_ACCESS_DENIED: return LoginResult.AccessDenied;
                default: return LoginResult.Unknown;
            }
        }

        public static string MapLoginResultToMessage(LoginResult result)
        {
            switch (result)
            {
                case LoginResult.Success: return string.Empty;
                case LoginResult.InvalidCredential: return "The user name or password is incorrect.";
                case LoginResult.NoSuchUser: return "The user name or password is incorrect.";
                case LoginResult.PasswordExpired: return "Your password has expired and must be changed.";
                case LoginResult.PasswordUpdateWrongPassword: return "The old password is incorrect.";
                case LoginResult.PasswordUpdateIllFormed: return "The new password is not valid.";
                case LoginResult.PasswordUpdateRestriction: return "The new password does not meet the password policy.";
                case LoginResult.InvalidLogonHours: return "Your account cannot sign in at this time.";
                case LoginResult.InvalidWorkstation: return "Your account cannot sign in on this computer.";
                case LoginResult.AccountDisabled: return "Your account has been disabled. Please contact your system administrator.";
                case LoginResult.NoLogonServers: return "No logon servers available. Please contact your system administrator.";
                case LoginResult.InvalidServerState: return "The server is in an invalid state. Please contact your system administrator.";
                case LoginResult.TimeDifferenceAtDC: return "Time difference at domain controller. Please synchronize your system time with the domain controller.";
                case LoginResult.LogonTypeNotGranted: return "Logon type not granted. Please contact your system administrator.";
                case LoginResult.AccountLockedOut: return "Account locked out. Please wait for the account to be unlocked or contact your system administrator.";
                case LoginResult.UnableToAccessExtendedAttributes: return "Unable to access extended attributes. Please contact your system administrator.";
                case LoginResult.TrustedDomainFailure: return "Trusted domain failure. Please verify your domain trust relationship.";
                case LoginResult.NetlogonNotStarted: return "Netlogon service not started. Please start the Netlogon service or contact your system administrator.";
                case LoginResult.AccountExpired: return "Account expired. Please contact your system administrator to renew your account.";
                case LoginResult.UnfinishedContextDeleted: return "Unfinished context deleted. Please try logging in again.";
                case LoginResult.AccessDenied: return "Access Denied.";
                default: return "Unknown error while logging in. Please contact your system administrator.";
            }
        }

        public static GateKeeperStatusIcon MapLoginResultToIcon(LoginResult result) =>
            result == LoginResult.Success ? GateKeeperStatusIcon.Success : GateKeeperStatusIcon.Error;

        /// <summary>
        /// The status under the tile after a logon result on a page. Where the page goes on to a
        /// page of its own (updating the stored GateKeeper password, changing the Windows
        /// password) the status stays empty; that page tells the rest. A kiosk credential whose
        /// password the client may not update, a page that is already the update page, or a
        /// logon without a stored credential to update gets the message instead.
        /// </summary>
        public static StatusInfo MapLoginResultToStatusInfo(LoginResult result, LoginPages page, bool isKiosk, bool hasCredential)
        {
            bool changesPage;
            switch (result)
            {
                case LoginResult.Success:
                case LoginResult.CredUi:
                case LoginResult.Incomplete:
                    changesPage = true;
                    break;
                case LoginResult.InvalidCredential:
                    changesPage = hasCredential && !isKiosk && page != LoginPages.UPDATE_GATEKEEPER_PASSWORD_PAGE && page != LoginPages.VERIFY_PASSWORD_PAGE;
                    break;
                case LoginResult.NoSuchUser:
                case LoginResult.PasswordExpired:
                case LoginResult.PasswordUpdateWrongPassword:
                case LoginResult.PasswordUpdateIllFormed:
                case LoginResult.PasswordUpdateRestriction:
                    changesPage = hasCredential;
                    break;
                default:
                    changesPage = false;
                    break;
            }
            return changesPage
                ? new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty }
                : new StatusInfo { Icon = (_CREDENTIAL_PROVIDER_STATUS_ICON)MapLoginResultToIcon(result), Text = MapLoginResultToMessage(result) };
        }
    }
}
