using System;

namespace GateKeeper.Client.Windows.Models
{
    /// <summary>
    /// The user view model for the app.
    /// </summary>
    public class UserView
    {
        /// <summary>
        /// The id of the user.
        /// </summary>
        public Guid UserID { get; set; }

        /// <summary>
        /// The device type of the user.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// The serial number of the user.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// The connection time of the user.
        /// </summary>
        public DateTime ConnectTime { get; set; }

        /// <summary>
        /// The signal quality of the user.
        /// </summary>
        public double SignalQuality { get; set; }

        /// <summary>
        /// The motion quality of the user.
        /// </summary>
        public double MotionQuality { get; set; }

        /// <summary>
        /// The user name of the user.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The battery information of the user's device.
        /// </summary>
        public string Battery { get; set; }

        /// <summary>
        /// The decision on the user's device.
        /// </summary>
        public string Decision { get; set; }

        /// <summary>
        /// Self descriptive, the last seen time of the user.
        /// </summary>
        public DateTime LastSeenTime { get; set; }

        /// <summary>
        /// Whether the user requires OTP validation.
        /// </summary>
        public bool IsOTP { get; set; }

        /// <summary>
        /// The email address of the user.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Self descriptive, the message associated with the user.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The number of authentications handled for the user.
        /// </summary>
        public double Authentications { get; set; }

        /// <summary>
        /// Whether the user is in session or not.
        /// </summary>
        public bool Secured { get; set; }

        /// <summary>
        /// Whether the OTP is verified for the user.
        /// </summary>
        public bool OTPVerified { get; set; }

        /// <summary>
        /// The signal quality information to display.
        /// </summary>
        public string SignalQualityInfo { get; set; }

        /// <summary>
        /// The motion quality information to display.
        /// </summary>
        public string MotionQualityInfo { get; set; }

        /// <summary>
        /// The span in the minutes from the last seen time so as to update the UI.
        /// </summary>
        public double LastSeenTimeAgo { get; set; }
 
        /// <summary>
        /// UserProfileViewModel fills this with UserID, Email, UserName and OTPVerified. Every
        /// other property keeps its default there: null strings, zero doubles, DateTime.MinValue
        /// and false.
        /// </summary>
        public string EmployeeId { get; set; }

    }
}
