/*
 * Mutable data holder for a user and their device: identity, serial number and type, connection
 * and last-seen times, signal and motion quality, battery, decision, and OTP flags. It has no
 * behavior, so every value is whatever the filling code assigns.
 */
using System;

namespace GateKeeper.Client.Windows.Models
{
    public class UserView
    {
        public Guid UserID { get; set; }

        public string DeviceType { get; set; }

        public string SerialNumber { get; set; }

        public DateTime ConnectTime { get; set; }

        public double SignalQuality { get; set; }

        public double MotionQuality { get; set; }

        public string UserName { get; set; }

        public string Battery { get; set; }

        public string Decision { get; set; }

        public DateTime LastSeenTime { get; set; }

        public bool IsOTP { get; set; }

        public string Email { get; set; }

        public string Message { get; set; }

        public double Authentications { get; set; }

        public bool Secured { get; set; }

        public bool OTPVerified { get; set; }

        public string SignalQualityInfo { get; set; }

        public string MotionQualityInfo { get; set; }

        /// <summary>
        /// Nothing in this class keeps this value in step with LastSeenTime.
        /// </summary>
        public double LastSeenTimeAgo { get; set; }

        public string EmployeeId { get; set; }
    }
}
