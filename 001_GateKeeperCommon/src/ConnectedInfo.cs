using System;
using System.Collections.Generic;

#nullable disable

namespace GateKeeper.Common
{
    /// <summary>
    /// Plain data carrier for the state reported when a device connects; it has no behavior, so
    /// every field is whatever the sender last set.
    /// </summary>
    public class ConnectedInfo
    {
        public Guid UserID { get; set; }
        public Guid DeviceID { get; set; }
        public Guid CredentialID { get; set; }

        public DeviceType DeviceType { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Explicitly defaults to null rather than an empty string, so callers must not assume a
        /// value is present.
        /// </summary>
        public string DeviceIdentifier { get; set; } = default;
        public DateTime ConnectTime { get; set; }
        public double UnlockProbability { get; set; }
        public double MotionProbability { get; set; }
        public string UserName { get; set; }
        public int Battery { get; set; }
        public double Signal { get; set; }
        public DecisionType Decision { get; set; }
        public MotionType MotionDecision { get; set; }

        /// <summary>
        /// Property is true if device is Clavis or Protectus 
        /// and device has an a 'locked' or 'armed' credential
        /// </summary>
        public bool Secured { get; set; }

        /// <summary>
        /// Propery is used by the Device to determine how long
        /// it should wait from its current connecteion before checking
        /// another near by device
        /// </summary>
        public DateTime LastSeenTime { get; set; }

        /// <summary>
        /// Property is used by the Device to determine
        /// if this device is the device that should connect.
        /// If two devices have equal probability and are within 10 sec
        /// of each other we RANDOMLY pick a device that should connect.
        /// </summary>
        public Int32 Serial { get; set; } = -1;

        public Int32 FirmwareVersion { get; set; }
        public bool UpdatingFirmware { get; set; }
        public int CredentialCount { get; set; }
        public int DeviceCount { get; set; }
        public int ApplicationCount { get; set; }

        public Guid Token { get; set; }
        public Int32 LockCount { get; set; }

        /// <summary>
        /// Read together with OTPVerified; the class itself does not tie the two flags together.
        /// </summary>
        public bool IsOTP { get; set; }
        public string Email { get; set; }

        public string Message { get; set; }

        public bool OTPVerified { get; set; }

        /// <summary>
        /// Not initialized, so it stays null until assigned; check for null before reading or
        /// adding credentials.
        /// </summary>
        public List<Credential> Credentials { get; set; }

        /// <summary>
        /// Defaults to null like DeviceIdentifier; an unset token reads as null.
        /// </summary>
        public string HubUserToken { get; set; } = default;
    }
}
