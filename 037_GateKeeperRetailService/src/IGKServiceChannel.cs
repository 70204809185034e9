using System;
using System.Net;
using System.ServiceModel;
using GateKeeper.Common;
using GateKeeper.Retail.Service;

// In GateKeeper.Retail, beside 038 and 037, so that their files, which also import GateKeeper.Common
// and its other IGKServiceChannel, find this one.
namespace GateKeeper.Retail
{
    /// <summary>
    /// The retail service's WCF contract at net.pipe://localhost/GKServiceChannel, which the UI
    /// (038) calls. Notification flags read true once per event.
    /// </summary>
    [ServiceContract]
    public interface IGKServiceChannel
    {
        /// <summary>
        /// Always true when answered; a failed call is how the UI learns there is no service.
        /// </summary>
        [OperationContract]
        bool ServiceConnected();

        /// <summary>
        /// WCF contracts take operations, not properties, so each accessor carries its own
        /// OperationContract.
        /// </summary>
        bool IsDongleConnected { [OperationContract] get; }
        bool IsKeyRegistered { [OperationContract] get; }
        bool IsKeyVisible { [OperationContract] get; }
        bool IsKeyConnected { [OperationContract] get; }
        /// <summary>
        /// Enabled, DisableLock, RangeTestEnabled and UpdateFirmware are held by the running
        /// service and are not written to the settings file.
        /// </summary>
        bool Enabled { [OperationContract] get; [OperationContract] set; }
        bool DisableLock { [OperationContract] get; [OperationContract] set; }

        bool AutoLock { [OperationContract] get; [OperationContract] set; }
        bool AutoLogout { [OperationContract] get; [OperationContract] set; }
        bool ClickLock { [OperationContract] get; [OperationContract] set; }
        bool ClickLogout { [OperationContract] get; [OperationContract] set; }
        bool LockSensitivityHigh { [OperationContract] get; [OperationContract] set; }
        bool RangeTestEnabled { [OperationContract] get; [OperationContract] set; }
        /// <summary>
        /// 0 (nearest) to 1 (farthest).
        /// </summary>
        double LockDistance { [OperationContract] get; [OperationContract] set; }
        int ScreensaverTimeout { [OperationContract] get; [OperationContract] set; }

        LoginOption Login { [OperationContract] get; [OperationContract] set; }
        string PIN { [OperationContract] get; [OperationContract] set; }
        string EncryptedCredential { [OperationContract] get; [OperationContract] set; }
        bool HasPin { [OperationContract] get; }
        /// <summary>
        /// Takes an optional pin.
        /// </summary>
        [OperationContract]
        NetworkCredential GetCredential(string pin = null);
        [OperationContract]
        void PutCredential(string username, string domain, string password, string pin = null);
        [OperationContract]
        void Save();

        PairMode PairMode { [OperationContract] get; }
        [OperationContract]
        string BeginPair(PairMode mode);
        [OperationContract]
        void Unpair();
        /// <summary>
        /// One scan: each key's address and RSSI.
        /// </summary>
        [OperationContract]
        Tuple<string, int>[] Scan();

        string Address { [OperationContract] get; }
        /// <summary>
        /// The paired key's averaged signal, as a positive magnitude.
        /// </summary>
        int RSSI { [OperationContract] get; }
        /// <summary>
        /// The same in dBm (negative).
        /// </summary>
        int RSSIOfPairedKey { [OperationContract] get; }
        /// <summary>
        /// This service always returns 0.
        /// </summary>
        int Accel { [OperationContract] get; }
        int Battery { [OperationContract] get; }
        [OperationContract]
        int ReadBattery();
        DecisionType Decision { [OperationContract] get; }
        DecisionType LastDecision { [OperationContract] get; }
        MotionType Motion { [OperationContract] get; }
        [OperationContract]
        void ResetDistribution();
        Statistics StatsData { [OperationContract] get; }

        bool UpdateFirmware { [OperationContract] get; [OperationContract] set; }
        [OperationContract]
        bool CanFirmwareUpdate();
        int FirmwareUpdateProgress { [OperationContract] get; }

        /// <summary>
        /// Reading one of these notifications clears it, so only the first caller after an event
        /// sees true.
        /// </summary>
        bool UpdatedNotification { [OperationContract] get; }
        bool FirmwareAvailableNotification { [OperationContract] get; }
        bool FirmwareUpdatedNotification { [OperationContract] get; }
        bool FirmwareUpdatedFailedNotification { [OperationContract] get; }
        /// <summary>
        /// Setting true raises the notification again for the next read.
        /// </summary>
        bool DashboardNotification { [OperationContract] get; [OperationContract] set; }
        bool PromptLogoutNotification { [OperationContract] get; [OperationContract] set; }
        [OperationContract]
        void CancelLogout();
    }
}
