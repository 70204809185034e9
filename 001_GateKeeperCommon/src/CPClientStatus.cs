/*
 * Holds a snapshot of the client's state as settable properties: authenticator counts, server
 * status, login methods, the connected user, device type, kiosk options and an access-lock window.
 * ToString and Equals each use only some of these fields. Equality depends on just the BLE and SC
 * counts and the server status.
 */
using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// Message passed between CP dll and DataService
    /// </summary>
    public class CPClientStatus
    {
        public int BLECount { get; set; }
        public int FPCount { get; set; }
        public int SCCount { get; set; }
        public bool UserRegistrationEnabled { get; set; }
        public ServerStatus ServerStatus { get; set; }
        public AuthenticatorType AuthenticatorTypes { get; set; }
        public LoginMethod ActiveLoginMethod { get; set; }
        public CPLoginType DefaultLogin { get; set; }
        public bool UserConnected { get; set; }
        public string UserName { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool IsOtp { get; set; }
        public int GKBLE { get; set; }
        public int WinBLE { get; set; }
        public bool DeviceRegistrationEnabled { get; set; }
        public bool AccessLockState { get; set; }
        public int AccessLockCountsLeft { get; set; }
        public DateTime AccessLockStartTime { get; set; }
        public DateTime AccessLockEndTime { get; set; }
        public bool AllowKioskPasswordUpdateFromClient { get; set; }
        public bool IsKiosk { get; set; }
        public string ClientVersion { get; set; }
        public bool AllowSecureKeyExchange { get; set; }

        public override string ToString()
        {
            // The text leaves out FPCount, the registration and lock fields, the kiosk fields and
            // ClientVersion, so two statuses can print the same while differing in those.
            return $"BLE: {BLECount}, SC: {SCCount}, " +
                $"Server: {ServerStatus}, Registration: {UserRegistrationEnabled}, " +
                $"LoginMethod: {ActiveLoginMethod}, DefaultLogin: {DefaultLogin}, " +
                $"Authenticators: {AuthenticatorTypes} UserConnected: {UserConnected}, " +
                $"UserName: {UserName}, DeviceType: {DeviceType}, IsOtp: {IsOtp}";
        }

        public override bool Equals(object obj)
        {
            // A null or non-CPClientStatus argument becomes null through the as cast, and the
            // typed overload then returns false.
            return Equals(obj as CPClientStatus);
        }

        public bool Equals(CPClientStatus other)
        {
            if (other == null)
            {
                return false;
            }

            // Only these three values are compared, so statuses with different user names, login
            // methods or lock states count as equal.
            return (BLECount == other.BLECount &&
                SCCount == other.SCCount &&
                ServerStatus == other.ServerStatus);
        }
    }
}
