/*
 * Writes audit events to the secure database, one GKEvent per call. User, device and credential
 * come either from the context's current connection or from the arguments. When the current
 * connection is OTP, the device id is set to the user id. An OTPAccessUnlock from an OTP
 * connection also adds a second confirmation event, except in the remote overload. Each write
 * blocks on the async add and then logs a line naming the event type.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using Newtonsoft.Json;
using System;
using static GateKeeper.Common.LogHelper;

namespace GateKeeper.Core
{
    public class DepositEventManager
    {
        private readonly IAppContext _context;
        public DepositEventManager(IAppContext context)
        {
            _context = context;
        }

        private ConnectedUser CurrentUser { get { return _context.CurrentUser; } }
        private DBAccessSecure DBAccessSecure { get { return _context.DBAccessSecure; } }

        #region Event Deposit

        internal void DepositRemoteEvent(EventType type, string computerName)
        {
            // Uses the current user's credential, or null when nobody is connected.
            DepositRemoteEvent(type, CurrentUser?.CredentialID, computerName);
        }

        internal void DepositRemoteEvent(EventType type, Guid? credentialID, string computerName)
        {
            // The connection is read once so every field of the event comes from the same
            // snapshot, even if the context's user changes meanwhile.
            ConnectedUser connection = CurrentUser;
            bool isOTP = connection != null && connection.IsOTP;

            // With an OTP connection (user U, device D), DeviceID becomes U. Data is JSON such as
            // {"ComputerName":"PC1","AccessType":"Remote"}.
            var gkEvent = new GKEvent()
            {
                EventType = type,
                UserID = connection?.UserID,
                DeviceID = isOTP ? connection?.UserID : connection?.DeviceID,
                CredentialID = credentialID,
                Data = JsonConvert.SerializeObject(new { ComputerName = computerName, AccessType = "Remote" })
            };

            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(gkEvent));
            // Only the first eight characters of the user id are logged.
            if (connection != null)
                LogHelper.Info($"User connected::{connection.UserID.ToString().Substring(0, 8)}: {type}");
            else
                LogHelper.Info($"User not connected::Id = N/A::{type}");
        }

        internal void DepositEvent(EventType type)
        {
            // Delegates with the current credential; Data stays unset.
            DepositEvent(type, CurrentUser?.CredentialID);
        }

        internal void DepositEvent(EventType type, LogDataObject data)
        {
            ConnectedUser connection = CurrentUser;            
            bool isOTP = connection != null && connection.IsOTP;

            // The credential always comes from the connection here, and the data object is
            // serialized as given.
            var gkEvent = new GKEvent()
            {
                EventType = type,
                UserID = connection?.UserID,
                DeviceID = isOTP ? connection?.UserID : connection?.DeviceID,
                CredentialID = connection?.CredentialID,
                Data = JsonConvert.SerializeObject(data)
            };

            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(gkEvent));
            // The user id is logged through MaskSecret instead of as a prefix.
            if (connection != null)
                LogHelper.Info($"User connected::{CommonUtilities.MaskSecret(connection.UserID)}: {type}");
            else
                LogHelper.Info($"User not connected::Id = N/A: {type}");
        }

        internal void DepositEvent(EventType type, Guid? credentialID)
        {
            ConnectedUser connection = CurrentUser;
            bool isOTP = connection != null && connection.IsOTP;

            var gkEvent = new GKEvent()
            {
                EventType = type,
                UserID = connection?.UserID,
                DeviceID = isOTP ? connection?.UserID : connection?.DeviceID,
                CredentialID = credentialID
            };

            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(gkEvent));

            // A single call then stores two rows: the unlock and its confirmation.
            if (isOTP && type == EventType.OTPAccessUnlock)
                DepositOTPUnlockEvent();

            if (connection != null)
                LogHelper.Info($"User connected::{connection.UserID.ToString().Substring(0, 8)}: {type}");
            else
                LogHelper.Info($"User not connected::Id = N/A: {type}");
        }

        /// <summary>
        /// The ids come from the caller, but the OTP check still uses the current connection, so
        /// with an OTP session DeviceID becomes the passed userID.
        /// </summary>
        internal void DepositEvent(EventType type, Guid? userID, Guid? deviceID, Guid? credentialID)
        {
            ConnectedUser connection = CurrentUser;
            bool isOTP = connection != null && connection.IsOTP;

            var gkEvent = new GKEvent()
            {
                EventType = type,
                UserID = userID,
                DeviceID = isOTP ? userID : deviceID,
                CredentialID = credentialID
            };

            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(gkEvent));

            if (isOTP && type == EventType.OTPAccessUnlock)
                DepositOTPUnlockEvent();

            if (connection != null)
                LogHelper.Info($"User connected:: {connection.UserID.ToString().Substring(0, 8)}: {type}");
            else
                LogHelper.Info($"User not connected::Id = N/A: {type}");
        }

        internal void DepositEvent(EventType type, Guid? userID, Guid? deviceID, Guid? credentialID, string data)
        {
            ConnectedUser connection = CurrentUser;
            bool isOTP = connection != null && connection.IsOTP;

            // The data string is stored as is, without serialization.
            var gkEvent = new GKEvent()
            {
                EventType = type,
                UserID = userID,
                DeviceID = isOTP ? userID : deviceID,
                CredentialID = credentialID,
                Data = data
            };

            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(gkEvent));

            // The confirmation event takes its ids from the current connection, not from the
            // passed ids.
            if (isOTP && type == EventType.OTPAccessUnlock)
                DepositOTPUnlockEvent();

            if (connection != null)
                LogHelper.Info($"User connected::{connection.UserID.ToString().Substring(0, 8)}: {type}");
            else
                LogHelper.Info($"User not connected::Id = N/A: {type}");
        }

        /// <summary>
        /// Adds the confirmation event for an OTP unlock, using the OTP rule that the device id is
        /// the user id. If nobody is connected, all its ids are null.
        /// </summary>
        internal void DepositOTPUnlockEvent()
        {
            ConnectedUser connection = CurrentUser;
            var gkEvent = new GKEvent()
            {
                EventType = EventType.OTPAccessUnlockConfirm,
                UserID = connection?.UserID,
                DeviceID = connection?.UserID,
                CredentialID = connection?.CredentialID
            };

            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(gkEvent));
        }

        #endregion
    }
}
