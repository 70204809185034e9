/*
 * Defines the settings record kept in LiteDB. Every option is a public auto-property whose default
 * comes from its initializer, so a newly constructed object already holds a full default
 * configuration. Many options sit beside a boolean whose name adds Policy, and that flag is stored
 * as a separate field. The BsonId property becomes the document key, and implementing IGKEntity
 * exposes that Guid through a shared contract. LiteDB maps property names to stored field names,
 * so renaming any property here leaves the values already stored under the old name unread.
 */
using System;
using GateKeeper.Common;
using LiteDB;

namespace GateKeeper.DBSecure.Models
{
    public class GKSettings : IGKEntity
    {
        /// <summary>
        /// Guid.NewGuid gives each new instance its own key, and BsonId makes LiteDB store this
        /// value as the document's _id.
        /// </summary>
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();
        public int DBVersion { get; set; } = 1;
        /// <summary>
        /// The initializer runs at construction, so a new instance records the running entry
        /// assembly's version in Version.ToString() form, for example 1.2.0.0. A value stored by an
        /// earlier build can therefore differ from the running one.
        /// </summary>
        public string CurrentVersion { get; set; } = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        /// <summary>
        /// The getter returns true in every case and the setter discards its input, so reading
        /// gives true whatever a caller or stored document assigned.
        /// </summary>
        public bool IsEnterprise { get { return true; } set { } } //prevent serialization of enterprise to protect against registry modification.
        public int Serial { get; set; }

        public bool OverrideRegistry { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; } = 3015;
        public string ServerSecret { get; set; }
        public byte[] Entropy { get; set; }

        /// <summary>
        /// These switches default to true, whereas bool properties here with no initializer start
        /// false.
        /// </summary>
        public bool CredentialRegistrationEnabled { get; set; } = true;
        public bool DeviceRegistrationEnabled { get; set; } = true;
        public bool UserRegistrationEnabled { get; set; } = true;
        public bool SetRangeEnabled { get; set; } = true;
        public bool OverrideRegistryEnabled { get; set; } = true;
        
        public bool AllowSecureKeyExchange { get; set; }
        public bool AllowSecureKeyExchangePolicy { get; set; }
        public bool AllowFirmwareUpdate { get; set; }

        /// <summary>
        /// A value and its Policy flag are two independent auto-properties, so assigning one never
        /// changes the other.
        /// </summary>
        public LoginMethod LoginMethod { get; set; } = LoginMethod.PIN;
        public bool LoginMethodPolicy { get; set; }

        public RequirePassword RequirePassword { get; set; } = RequirePassword.NoPasswordRequired;
        public bool RequirePasswordPolicy { get; set; }

        public int MotionLockSensitivity { get; set; } = 2;
        public bool MotionLockSensitivityPolicy { get; set; }

        public int HideDefaultOSLogin { get; set; } = 0;
        public bool HideDefaultOSLoginPolicy { get; set; }
        public int ApplyWindowsLoginFilterToRemote { get; set; } = 0;
        public bool ApplyWindowsLoginFilterToRemotePolicy { get; set; }
        public LockMethod ProximityLockMethod { get; set; } = LockMethod.LockOnMovement;
        public bool ProximityLockMethodPolicy { get; set; }

        public bool InactivityLockMethodPolicy { get; set; }
        public LockMethod InactivityLockMethod { get; set; } = LockMethod.ForceLock;

        public LockMethod ButtonLockMethod { get; set; } = LockMethod.LockOnMovement;
        public bool ButtonLockMethodPolicy { get; set; }

        public bool SensitivityPolicy { get; set; }
        public int Sensitivity { get; set; }

        /// <summary>
        /// These policy flags belong to LockSensitivity, LockSensitivityCount and
        /// UnlockSensitivity, which are declared further down. Their names, spelling included, are
        /// the stored field names.
        /// </summary>
        public bool LockSensitivityPolicy { get; set; }
        public bool LockSensitivityCountPolicy { get; set; }
        public bool UnlockSensitiviyPolicy { get; set; }

        public bool QuickReturnTimeoutPolicy { get; set; }
        public double QuickReturnTimeout { get; set; } = 0;

        public bool PINRequiredTimeoutPolicy { get; set; }
        public double PINRequiredTimeout { get; set; } = 0;

        public bool PreventTimeoutPolicy { get; set; }
        public bool PreventTimeout { get; set; }
  
        public bool DeviceVisibilityTimeoutPolicy { get; set; }
        public bool InactivityLockTimeoutPolicy { get; set; }

        /// <summary>
        /// These have no initializer, so on a new instance they are null, unlike the later strings
        /// that default to "".
        /// </summary>
        public string ComputerUsername { get; set; }
        public string ComputerDomain { get; set; }
        public byte[] ComputerPassword { get; set; }

        public bool NotificationsEnabled { get; set; } = true;
        public bool NotificationsEnabledPolicy { get; set; }

        public bool Updating { get; set; }

        public bool RemoteDisconnect { get; set; }
        public bool RemoteDisconnectPolicy { get; set; }
        public AppLaunchMethod AppLaunchMethod { get; set; } = AppLaunchMethod.Automatic;
        public bool AppLaunchMethodPolicy { get; set; }

        public bool LockDelayPolicy { get; set; }
        public double UnlockDelay { get; set; }
        public bool UnlockDelayPolicy { get; set; }

        public bool AllowUserSwitching { get; set; }
        public bool AllowUserSwitchingPolicy { get; set; }

        public bool WorkHoursPolicy { get; set; }
        public bool OffHoursLoginMethodPolicy { get; set; }
        
        public bool ShowConnectUserPolicy { get; set; }

        public bool LockRangePolicy { get; set; }
        public bool UnlockRangePolicy { get; set; }

        public bool IsOnlineMode { get; set; }
        /// <summary>
        /// Unlike the earlier Policy flags, which start false, this one and several below default
        /// to true.
        /// </summary>
        public bool IsOnlineModePolicy { get; set; } = true;

        public AuthenticatorMethod DefaultAuthenticator { get; set; }
        public bool DefaultAuthenticatorPolicy { get; set; } = true;

        public AuthenticatorMethod LocalAuthenticator { get; set; }
        public bool LocalAuthenticatorPolicy {  get; set; } = true;

        public AuthenticatorType AuthenticatorTypes { get; set; } = AuthenticatorType.Token;

        /// <summary>
        /// This is an int rather than a bool, so it can hold more than two states, and a new
        /// instance starts at -1.
        /// </summary>
        public int GlobalIsOnlineMode { get; set; } = -1;
        public bool GlobalIsOnlineModePolicy { get; set; } = true;

        public int AccessLockThreshold { get; set; }
        public bool AccessLockClearOnReboot { get; set; }

        public int AccessLockDuration { get; set; } = 300;
        public bool AccessLockDurationPolicy { get; set; } = true;

        public bool AccessLockThresholdPolicy { get; set; } = true;
        public bool AccessLockClearOnRebootPolicy { get; set; } = true;
        public int AdPasswordExpiryDays { get; set; }
        public bool AdPasswordExpiryDaysPolicy { get; set; } = true;

        public bool AccessLockState { get; set; }

        /// <summary>
        /// Both times start at DateTime.MinValue and AccessLockCountsLeft starts at -1 until code
        /// assigns real values.
        /// </summary>
        public DateTime AccessLockStartTime { get; set; } = DateTime.MinValue;
        public DateTime AccessLockEndTime { get; set; } = DateTime.MinValue;
        public int AccessLockCountsLeft { get; set; } = -1;

        /// <summary>
        /// The default is DateTime.MaxValue, so a comparison against any current time finds this
        /// later or equal.
        /// </summary>
        public DateTime LicenseExpiration { get; set; } = DateTime.MaxValue;

        public bool CanAddMultipleTokens { get; set; } = true;
        public bool CanAddMultipleTokensPolicy { get; set; } = true;

        public double LockDelay { get; set; } = 15;

        /// <summary>
        /// These strings default to empty rather than null, so a new instance can be read without
        /// null checks.
        /// </summary>
        public string WorkHours { get; set; } = "";
        public LoginMethod OffHoursLoginMethod { get; set; } = LoginMethod.PIN;
        public bool ShowConnectUser { get; set; } = true;
        public int LockRange { get; set; } = 1;
        public int UnlockRange { get; set; } = 1;

        public bool AllowUserProfileUpdate { get; set; }
        public bool AllowUserProfileUpdatePolicy { get; set; } = true;
        public bool AllowKioskPasswordUpdateFromClient { get; set; }
        public bool AllowKioskPasswordUpdateFromClientPolicy { get; set; } = true;

        public double InactivityLockTimeout { get; set; } = 60;
        public double DeviceVisibilityTimeout { get; set; } = 30;

        public string AllowedLoginTimes { get; set; } = "";

        /// <summary>
        /// By default LockSensitivity sits below UnlockSensitivity (0.3 against 0.7), and
        /// LockSensitivityCount is 5.
        /// </summary>
        public double LockSensitivity { get; set; } = .3;
        public int LockSensitivityCount { get; set; } = 5;
        public double UnlockSensitivity { get; set; } = .7;

        public string TargetVersion {get; set;} = "";
        public string TargetVersionURL { get; set; } = "";
        /// <summary>
        /// The default is DateTime.MaxValue, so against any current time this trigger compares as
        /// not yet reached.
        /// </summary>
        public DateTime SoftwareUpdateTriggerTime { get; set; } = DateTime.MaxValue;
        public string Location { get; set; } = "";

        /// <summary>
        /// This starts empty like the other update fields, and the record only stores the hash text
        /// without computing anything.
        /// </summary>
        public string UpdateFileHash { get; set; } = "";

    }
}
