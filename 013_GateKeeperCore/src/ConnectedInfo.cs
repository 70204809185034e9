/*
 * Holds what is known about one connected device for one user. Identity fields such as the user,
 * device and credential IDs, serial number and connect time are set once in the constructor.
 * Readings, decisions and counters can be changed by any caller through public setters.
 */
using GateKeeper.AI;
using GateKeeper.Common;
using System;

namespace GateKeeper.Core
{
    public class ConnectedInfo
    {
        public Guid UserID { get; private set; }
        public Guid DeviceID { get; private set; }
        public Guid CredentialID { get; private set; }
        public DeviceType DeviceType { get; private set; }
        public string SerialNumber { get; private set; }
        public string DeviceIdentifier { get; private set; }
        public DateTime ConnectTime { get; private set; }

        /// <summary>
        /// Probabilities and signal start at zero until set; Battery, LastSeenTime and the two
        /// decisions keep their type defaults.
        /// </summary>
        public double UnlockProbability { get; set; } = 0;
        public double MotionProbability { get; set; } = 0;
        public string UserName { get; set; }
        public int Battery { get; set; }
        public double Signal { get; set; } = 0;

        public DecisionType Decision { get; set; }
        public MotionType MotionDecision { get; set; }

        public bool Secured { get; set; }
        public DateTime LastSeenTime { get; set; }

        public int FirmwareVersion { get; set; }
        public bool UpdatingFirmware { get; set; }

        /// <summary>
        /// These counters and LockCount all start at zero.
        /// </summary>
        public int CredentialCount { get; set; } = 0;
        public int DeviceCount { get; set; } = 0;
        public int ApplicationCount { get; set; } = 0;

        public Guid Token { get; set; }
        public int LockCount { get; set; } = 0;
        public bool IsOTP { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// Identity fields have private setters, so this is the only place they are assigned;
        /// Secured, FirmwareVersion, Token and Email stay publicly settable afterward.
        /// </summary>
        public ConnectedInfo(Guid userID, Guid deviceID, Guid credentialID, DeviceType deviceType, string serialNumber, string deviceIdentifier, DateTime connectTime, bool secured, int firmwareVersion, Guid token, string email)
        {
            UserID = userID;
            DeviceID = deviceID;
            CredentialID = credentialID;
            DeviceType = deviceType;
            SerialNumber = serialNumber;
            DeviceIdentifier = deviceIdentifier;
            ConnectTime = connectTime;
            Secured = secured;
            FirmwareVersion = firmwareVersion;
            Token = token;
            Email = email;
        }
    }
}
