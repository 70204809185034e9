/*
 * Holds one flat set of configuration and state values, many of them a value paired with a bool
 * whose name adds a Policy suffix. Properties without an initializer take their type's default: 0,
 * false, an enum's zero value, or null for strings. Lock and license dates start at
 * DateTime.MinValue. The class has no logic, so no range checks or links between a value and its
 * Policy flag happen here.
 */
using System;

namespace GateKeeper.Common
{
    public class Settings
    {
        public int DBVersion { get; set; } = 0;

        public bool IsEnterprise { get; set; } = false;

        public bool OverrideRegistry { get; set; } = false;
        /// <summary>
        /// No initializer, so null until set; ServerPort likewise starts at 0.
        /// </summary>
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }

        public bool AllowSecureKeyExchange { get; set; } = false;
        public bool AllowSecureKeyExchangePolicy { get; set; }

        public bool AllowFirmwareUpdate { get; set; } = false;

        public bool CredentialRegistrationEnabled { get; set; }
        public bool DeviceRegistrationEnabled { get; set; }
        public bool UserRegistrationEnabled { get; set; }
        public bool SetRangeEnabled { get; set; }
        public bool OverrideRegistryEnabled { get; set; }
        public bool LoginMethodPolicy { get; set; }
        /// <summary>
        /// Stored as an int, while ActiveLoginMethod below uses the LoginMethod enum type.
        /// </summary>
        public int LoginMethod { get; set; }
        /// <summary>
        /// Stored as an int rather than a bool, like HideDefaultOSLogin and
        /// ApplyWindowsLoginFilterToRemote, while their Policy partners are bools.
        /// </summary>
        public int RequirePassword { get; set; }
        public bool RequirePasswordPolicy { get; set; }
        public int MotionLockSensitivity { get; set; }
        public bool MotionLockSensitivityPolicy { get; set; }
        public int HideDefaultOSLogin { get; set; }
        public bool HideDefaultOSLoginPolicy { get; set; }
        public int ApplyWindowsLoginFilterToRemote { get; set; }
        public bool ApplyWindowsLoginFilterToRemotePolicy { get; set; }
        public bool ProximityLockMethodPolicy { get; set; } = false;
        public int ProximityLockMethod { get; set; } = 0;

        public bool InactivityLockMethodPolicy { get; set; } = false;
        public int InactivityLockMethod { get; set; } = 0;

        public bool ButtonLockMethodPolicy { get; set; } = false;
        public int ButtonLockMethod { get; set; } = 0;


        public bool SensitivityPolicy { get; set; } = false;
        public int Sensitivity { get; set; }
        public bool LockSensitivityPolicy { get; set; } = false;
        /// <summary>
        /// A double, unlike the int Sensitivity above; UnlockSensitivity and the timeouts below are
        /// doubles too, all starting at 0.
        /// </summary>
        public double LockSensitivity { get; set; } = (double)0.00;
        public bool LockSensitivityCountPolicy { get; set; } = false;
        public int LockSensitivityCount { get; set; }
        public bool UnlockSensitiviyPolicy { get; set; } = false;
        public double UnlockSensitivity { get; set; } = (double)0.0;
        public bool QuickReturnTimeoutPolicy { get; set; } = false;
        public double QuickReturnTimeout { get; set; } = (double)0;
        public bool PINRequiredTimeoutPolicy { get; set; } = false;
        public double PINRequiredTimeout { get; set; } = (double)0;
        public bool PreventTimeoutPolicy { get; set; } = false;
        public bool PreventTimeout { get; set; } = false;
        public bool DeviceVisibilityTimeoutPolicy { get; set; } = false;
        public double DeviceVisibilityTimeout { get; set; } = (double)0;
        public bool InactivityLockTimeoutPolicy { get; set; } = false;
        public double InactivityLockTimeout { get; set; } = (double)0;
        /// <summary>
        /// Explicitly null; nothing here parses the string.
        /// </summary>
        public string AllowedLoginTimes { get; set; } = null;
        public bool NotificationsEnabled { get; set; } = false;
        public bool NotificationsEnabledPolicy { get; set; } = false;
        /// <summary>
        /// Enum with no initializer, so it starts at the enum's zero value; DefaultAuthenticator
        /// and LocalAuthenticator below behave the same way.
        /// </summary>
        public AuthenticatorType AuthenticatorTypes { get; set; }
        public System.DateTime LicenseExpiration { get; set; } = System.DateTime.MinValue;
        public bool RemoteDisconnect { get; set; } = false;
        public bool RemoteDisconnectPolicy { get; set; } = false;

        public bool AppLaunchMethodPolicy { get; set; } = false;
        public AppLaunchMethod AppLaunchMethod { get; set; }

        public double LockDelay { get; set; } = (double)0;
        public bool LockDelayPolicy { get; set; } = false;
        public double UnlockDelay { get; set; } = (double)0;
        public bool UnlockDelayPolicy { get; set; } = false;

        public bool AllowUserSwitching { get; set; } = false;
        public bool AllowUserSwitchingPolicy { get; set; } = false;
        /// <summary>
        /// No initializer, so null until set, while WorkHoursPolicy starts false.
        /// </summary>
        public string WorkHours { get; set; }
        public bool WorkHoursPolicy { get; set; } = false;
        public int OffHoursLoginMethod { get; set; }
        public bool OffHoursLoginMethodPolicy { get; set; } = false;
        public int LockRange { get; set; }
        public bool LockRangePolicy { get; set; } = false;
        public int UnlockRange { get; set; }
        public bool UnlockRangePolicy { get; set; } = false;
        public AuthenticatorMethod DefaultAuthenticator { get; set; }
        public AuthenticatorMethod LocalAuthenticator { get; set; }

        public int AccessLockDuration { get; set; }
        public bool AccessLockDurationPolicy { get; set; } = false;

        public int AccessLockThreshold { get; set; }
        public bool AccessLockThresholdPolicy { get; set; } = false;

        public bool AccessLockClearOnReboot { get; set; } = false;
        public bool AccessLockClearOnRebootPolicy { get; set; } = false;

        public int AdPasswordExpiryDays { get; set; }
        public bool AdPasswordExpiryDaysPolicy { get; set; } = false;

        public bool AccessLockState { get; set; } = false;

        public bool CanAddMultipleTokens { get; set; } = false;
        public bool CanAddMultipleTokensPolicy { get; set; } = false;


        public bool AllowUserProfileUpdate { get; set; } = false;
        public bool AllowUserProfileUpdatePolicy { get; set; } = false;
        public bool AllowKioskPasswordUpdateFromClient { get; set; } = false;
        public bool AllowKioskPasswordUpdateFromClientPolicy { get; set; } = false;
        /// <summary>
        /// Starts at -1 rather than 0, so a fresh instance differs from one that has counted down
        /// to zero.
        /// </summary>
        public int AccessLockCountsLeft { get; set; } = -1;
        /// <summary>
        /// Start and end both begin at DateTime.MinValue, as do LastLockTime and LastUnlockTime.
        /// </summary>
        public DateTime AccessLockStartTime { get; set; } = System.DateTime.MinValue;
        public DateTime AccessLockEndTime { get; set; } = System.DateTime.MinValue;


        public DateTime LastLockTime { get; set; } = DateTime.MinValue;
        public DateTime LastUnlockTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// No initializer, so false; ActiveLoginMethod and DefaultLogin start at their enums' zero
        /// values.
        /// </summary>
        public bool IsOnlineMode { get; set; }
        public LoginMethod ActiveLoginMethod { get; set; }
        public CPLoginType DefaultLogin { get; set; }

        /// <summary>
        /// No initializer, so null until set.
        /// </summary>
        public string CurrentVersion { get; set; }

        public bool IsKiosk { get; set; } = false;
        /// <summary>
        /// An int here, unlike the string Serial on NFCDeviceInfoDto.
        /// </summary>
        public int Serial { get; set; } = 0;
    }
}
