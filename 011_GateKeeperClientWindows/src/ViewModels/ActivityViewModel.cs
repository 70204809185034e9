/*
 * Builds a display-ready UserView from the connected user reported by the DataProvider singleton,
 * and exposes lock and unlock thresholds as percentages. The constructor reads the current
 * Settings and user, then subscribes to user updates. Each update rebuilds the whole UserView, or
 * clears it when no user is present. UpdateUserView maps device type, battery, and unlock and
 * motion probabilities into labels and rounded percentages, and blanks out fields that do not
 * apply to OTP, beacon or thermometer devices. AuthenticationRate keeps a rolling window across
 * calls, so every rebuild for an eligible device feeds it one more sample.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using System;
using System.Collections.Generic;

namespace GateKeeper.Client.Windows.ViewModels
{
    class ActivityViewModel : ViewModelBase, IDisposable
    {
        DataProvider dataProvider = DataProvider.Instance;
        /// <summary>
        /// Running sum of the samples currently held in LastSeenSamples, kept in step with the
        /// queue.
        /// </summary>
        private double AverageTime;
        private UserView _user;
        private double _unlockLevel;
        private double _lockLevel;
        /// <summary>
        /// Holds at most ten clamped intervals in seconds, oldest first.
        /// </summary>
        Queue<double> LastSeenSamples = new Queue<double>();
        public UserView User
        {
            get { return _user; }
            set { _user = value;
                OnPropertyChanged(nameof(User));
            }
        }

        public double UnlockLevel
        {
            get { return _unlockLevel; }
            set
            {
                _unlockLevel = value;
                OnPropertyChanged(nameof(UnlockLevel));
            }
        }

        public double LockLevel
        {
            get { return _lockLevel; }
            set
            {
                _lockLevel = value;
                OnPropertyChanged(nameof(LockLevel));
            }
        }

        public ActivityViewModel()
        {
            // Sensitivities are scaled to percentages, so 0.75 becomes 75. dataProvider.Settings
            // is dereferenced here, so it has to be available before construction.
            LockLevel = dataProvider.Settings.LockSensitivity * 100;
            UnlockLevel = dataProvider.Settings.UnlockSensitivity * 100;
            User = UpdateUserView(dataProvider.User);
            dataProvider.OnUserDataReceived += dataProvider_OnUserDataReceived;
        }

        private void dataProvider_OnUserDataReceived(object sender, UserDataReceivedEventArgs e)
        {
            var user = e.UserResult.Data;
            // A null payload clears the view, which the bindings take as no user connected.
            User = user != null ? UpdateUserView(user) : null;
        }


        /// <summary>
        /// Average number of authentications per second over the last ten samples.
        /// </summary>
        public double AuthenticationRate(DateTime lastSeenTime)
        {
            var authSeconds = (DateTime.Now - lastSeenTime).TotalSeconds;
            // Values outside the open range (0, 60) seconds are counted as 60. This includes a
            // last-seen time in the future; for example, 90 s becomes 60.
            var tempAverage = authSeconds > 0 && authSeconds < 60 ? authSeconds : 60;
            AverageTime += tempAverage; 
            LastSeenSamples.Enqueue(tempAverage);
            // Once an eleventh sample arrives, the oldest leaves the queue and its value is
            // subtracted, keeping the sum over the last ten.
            if (LastSeenSamples.Count > 10)
            {
                AverageTime -= LastSeenSamples.Dequeue();
            }
            // The numerator is fixed at 10 even before ten samples exist. Ten samples of 2 s sum
            // to 20 and give 0.5, while a single 2 s sample gives 5.
            return AverageTime > 0 ? 10.0 / AverageTime : 0;
        }


        /// <summary>
        /// Returns null for a null user. OTP users and beacon, beacon pro and thermometer devices
        /// show "--" or 0 for battery, signal and rate. The watch also has no motion values, and
        /// its serial, like the thermometer's, goes through the device helper. Signal quality is
        /// UnlockProbability in percent, labelled Good above 0.8, Moderate above 0.4 and Bad
        /// otherwise; 0.5 gives 50 and Moderate. Battery above 20 is Good, otherwise Low. Message
        /// shows only when non-empty and the decision is Undecided. Eligible devices add a sample
        /// to AuthenticationRate.
        /// </summary>
        private UserView UpdateUserView(ConnectedUser user)
        {
            if (user == null) return null;
            var userview = new UserView()
            {
                UserID = user.UserID,
                Email = user.Email,
                EmployeeId = user.EmployeeId,
                Decision = user.Decision.GetDisplayName(),
                UserName= user.UserName,
                ConnectTime = user.ConnectTime,
                LastSeenTime = user.LastSeenTime,
                Message = string.IsNullOrEmpty(user.Message) || user.Decision != DecisionType.Undecided ? "" : user.Message,
                Secured = user.Secured,
                OTPVerified = user.OTPVerified,
                DeviceType = user.IsOTP ? "One-Time-Passcode" : user.DeviceType.GetDisplayName(),
                Battery = user.IsOTP
                            || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro
                            || user.DeviceType == DeviceType.Thermometer ? "--" : user.Battery > 20 ? "Good" : "Low",
                SerialNumber = user.IsOTP
                            || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro
                            ? "--" : user.DeviceType == DeviceType.GateKeeperWatch
                            || user.DeviceType == DeviceType.Thermometer ? Helpers.GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(user.SerialNumber) : user.SerialNumber,
                SignalQuality = user.IsOTP
                            || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro
                            || user.DeviceType == DeviceType.Thermometer ? 0 : Math.Round(user.UnlockProbability * 100, 0),
                SignalQualityInfo = user.IsOTP
                            || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro
                            || user.DeviceType == DeviceType.Thermometer ? "--" : (user.UnlockProbability) > 0.8 ? "Good" : (user.UnlockProbability) > 0.4 ? "Moderate" : "Bad",
                Authentications = user.IsOTP || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro
                            || user.DeviceType == DeviceType.Thermometer ? 0 : AuthenticationRate(user.LastSeenTime),
                MotionQuality = user.IsOTP || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro || user.DeviceType == DeviceType.Thermometer
                            || user.DeviceType == DeviceType.GateKeeperWatch ? 0 : Math.Round(user.MotionProbability * 100, 0),
                MotionQualityInfo = user.IsOTP
                            || user.DeviceType == DeviceType.GateKeeperBeacon
                            || user.DeviceType == DeviceType.GateKeeperBeaconPro
                            || user.DeviceType == DeviceType.Thermometer 
                            || user.DeviceType == DeviceType.GateKeeperWatch ? "--" : user.MotionProbability > 0.8 ? "Moving" : "Steady",
                LastSeenTimeAgo = (DateTime.Now - user.LastSeenTime).TotalSeconds
            };
            return userview;
        }


        public void Dispose()
        {
            dataProvider.OnUserDataReceived -= dataProvider_OnUserDataReceived;
        }
    }
}
