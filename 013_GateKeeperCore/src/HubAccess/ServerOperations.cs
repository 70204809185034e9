/*
 * Two enums: explicitly numbered setting identifiers, and long-typed sync codes. Each sync code is
 * a distinct bit, so the codes can be combined into one value.
 */
using System.Net.NetworkInformation;
using GateKeeper.DBSecure.Models;
using Newtonsoft.Json;
using System.Data.SqlTypes;
using GateKeeper.Common;
using GateKeeper.Core.Util;

namespace GateKeeper.Core.HubAccess
{
    /// <summary>
    /// Every member has an explicit number, so reordering or inserting members leaves existing
    /// values unchanged. 44 and 47 are not assigned, so casting either integer gives a value with
    /// no name.
    /// </summary>
    public enum SettingDefEnum
    {
        UnlockMethod = 0,
        LockSensitivity = 1,
        UnlockSensitivity = 2,
        AutoLockMethod = 3,
        ButtonLockMethod = 4,
        PinLength = 5,
        PinLoginTimeout = 6,
        DeviceVisibilityTimeout = 7,
        OSTimeoutPolicy = 8,
        UserRegistration = 9,
        CredentialRegistration = 10,
        DeviceRegistration = 11,
        GlobalPINSettings = 12,
        SetRangeEnabled = 13,
        AllowServerAddressChange = 14,
        PinRequiredTimeout= 15,
        DisableWinCP = 16,
        PasswordRequired = 17,
        AllowSecureKeyExchange= 18,
        AllowFirmwareUpdate = 19,
        NotificationsEnabled = 20,
        AuthenticatorTypes = 21,
        InactivityLockMethod = 22,
        InactivityLockTimeout = 23,
        RemoteDisconnect = 24,
        AppLaunchMethod = 25,
        MotionLockSensitivity = 26,
        LockDelay = 27,
        AllowUserSwitching = 28,
        Sensitivity = 29,
        WorkHours = 30,
        OffHoursUnlockMethod = 31,
        UnlockDelay = 32,
        ShowConnectUser = 33,
        LockRange = 34,
        UnlockRange = 35,
        IsOnlineMode = 36,
        DefaultAuthenticator = 37,
        LocalAuthenticator = 38,
        GlobalIsOnlineMode = 39,
        AccessLockDuration = 40,
        AccessLockThreshold = 41,
        AccessLockClearOnReboot = 42,
        AdPasswordExpiryDays = 43,
        CanAddMultipleTokens = 45,
        AllowUserProfileUpdate = 46,
        AllowKioskPasswordUpdateFromClient = 48,
        ApplyWindowsLoginFilterToRemote = 49
    }

    /// <summary>
    /// Each value is 16 raised to a power: SyncLogo is 16^0 = 1, PostComputer 16^1 = 16, and so on
    /// up to ServerError at 16^8 = 4294967296. That last value exceeds int range, which is why the
    /// underlying type is long. The set bits sit four positions apart and never overlap, so OR-ing
    /// codes together loses nothing.
    /// </summary>
    public enum SyncCodes : long
    {
        SyncLogo = 1,
        PostComputer = 16,
        NullComputer = 256,
        SyncSettings = 4096,
        SyncUsers = 65536,
        PostLogs = 1048576,
        PostScans = 16777216,
        UserFailed = 268435456,
        ServerError = 4294967296
    }
}
