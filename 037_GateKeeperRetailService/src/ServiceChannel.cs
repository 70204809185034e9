using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using GateKeeper.BLE;
using GateKeeper.Common;

namespace GateKeeper.Retail.Service
{
    /// <summary>
    /// The service's side of the UI's contract: each call reads or changes the running service and
    /// saves the settings that it changes.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class ServiceChannel : IGKServiceChannel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // The lock RSSI that LockDistance 0 and 1 stand for.
        private const int NEAREST_LOCK_RSSI = 60;
        /// <summary>
        /// LockDistance 0.5 stands for 60 + round(0.5 × 30) = 75.
        /// </summary>
        private const int FARTHEST_LOCK_RSSI = 90;

        /// <summary>
        /// One instance serves every UI call concurrently (Single, Multiple), so its members can be
        /// entered from several threads at once.
        /// </summary>
        private readonly GKService service;

        public ServiceChannel(GKService service)
        {
            this.service = service;
        }

        private Settings Settings { get { return service.state.Settings; } }

        /// <summary>
        /// The paired key's engine, or null while there is none.
        /// </summary>
        private IDecisionEngine Engine
        {
            get
            {
                var identity = Settings.PairedKeyIdentity?.Identity;
                // The identity must be among the manager's engines before its engine is fetched;
                // otherwise this is null.
                return identity != null && service._engineManager.GetAddressDecisionPairsForDecision(DecisionType.None).Any(p => p.Item1 == identity)
                    ? service._engineManager.GetEngineForAddress(identity) : null;
            }
        }

        private void Saved(Action change)
        {
            // The change comes first so the save writes it; the file is written even when the
            // value is unchanged.
            change();
            Settings.Save();
        }

        public bool ServiceConnected() { return true; }

        public bool IsDongleConnected { get { return service.state.BT != null && service.state.BT.IsOpen; } }
        public bool IsKeyRegistered { get { return service.IsKeyRegistered; } }
        /// <summary>
        /// Heard lately: the engine drops Visible when the key goes silent past its timeout.
        /// </summary>
        public bool IsKeyVisible { get { return Engine != null && Engine.Decision.HasFlag(DecisionType.Visible); } }
        /// <summary>
        /// Visibility stands in for a connection here.
        /// </summary>
        public bool IsKeyConnected { get { return IsKeyVisible; } }
        public bool Enabled { get { return service.enabled; } set { service.enabled = value; } }
        /// <summary>
        /// Stored inverted: true here means lockingEnabled is false.
        /// </summary>
        public bool DisableLock { get { return !service.lockingEnabled; } set { service.lockingEnabled = !value; } }

        public bool AutoLock { get { return Settings.AutoLock; } set { Saved(() => Settings.AutoLock = value); } }
        public bool AutoLogout { get { return Settings.AutoLogout; } set { Saved(() => Settings.AutoLogout = value); } }
        public bool ClickLock { get { return Settings.ClickLock; } set { Saved(() => Settings.ClickLock = value); } }
        public bool ClickLogout { get { return Settings.ClickLogout; } set { Saved(() => Settings.ClickLogout = value); } }
        public bool LockSensitivityHigh { get { return Settings.LockSensitivityHigh; } set { Saved(() => Settings.LockSensitivityHigh = value); } }
        public bool RangeTestEnabled { get { return service.rangeTestEnabled; } set { service.rangeTestEnabled = value; } }

        public double LockDistance
        {
            // The default LockRSSI 76 gives (76 - 60) / 30 ≈ 0.53; a LockRSSI outside 60 to 90
            // gives a value outside 0 to 1.
            get { return (double)(Settings.LockRSSI - NEAREST_LOCK_RSSI) / (FARTHEST_LOCK_RSSI - NEAREST_LOCK_RSSI); }
            set
            {
                // Clamped to 0 to 1 first: 0.5 gives 75; 1.2 gives 90.
                Saved(() => Settings.LockRSSI = NEAREST_LOCK_RSSI + (int)Math.Round(Math.Max(0, Math.Min(1, value)) * (FARTHEST_LOCK_RSSI - NEAREST_LOCK_RSSI)));
                // Engines take the new threshold now, not at their next reset.
                ResetDistribution();
            }
        }

        public int ScreensaverTimeout
        {
            get { return Settings.ScreensaverTimeout; }
            set
            {
                // The UI sends it every quarter second; the file is written only on a change.
                if (Settings.ScreensaverTimeout != value)
                    Saved(() => Settings.ScreensaverTimeout = value);
            }
        }

        public LoginOption Login { get { return Settings.Login; } set { Saved(() => Settings.Login = value); } }
        public string PIN { get { return Settings.PIN; } set { Saved(() => Settings.PIN = value); } }
        public string EncryptedCredential { get { return Settings.EncryptedCredential; } set { Saved(() => Settings.EncryptedCredential = value); } }
        public bool HasPin { get { return Settings.HasPin(); } }

        public NetworkCredential GetCredential(string pin = null)
        {
            return Settings.GetCredential(pin);
        }

        public void PutCredential(string username, string domain, string password, string pin = null)
        {
            // NetworkCredential takes username, password, domain, unlike this method's order.
            Saved(() => Settings.PutCredential(new NetworkCredential(username, password, domain), pin));
        }

        public void Save()
        {
            Settings.Save();
        }

        public PairMode PairMode { get { return service.pairing; } }

        /// <summary>
        /// The service pairs the first close key that it hears, fob or phone alike; it makes no
        /// code for a phone to enter, so this returns none.
        /// </summary>
        public string BeginPair(PairMode mode)
        {
            // Keyfob and Phone both become Key.
            service.pairing = mode == PairMode.None ? PairMode.None : PairMode.Key;
            log.Info("BeginPair(" + mode + ")");
            return null;
        }

        public void Unpair()
        {
            service.pairing = PairMode.None;
            // The engine is removed before the identity is cleared, since the identity is what
            // finds it.
            if (Settings.PairedKeyIdentity != null)
                service._engineManager.DeleteEngineForAddress(Settings.PairedKeyIdentity.Identity);
            service.retailAllowedDevice = "";
            Saved(() =>
            {
                Settings.PairedKeyIdentity = null;
                Settings.PIN = null;
                Settings.EncryptedCredential = null;
                // Login goes back to Windows, since the PIN and credential it relied on are gone.
                Settings.Login = LoginOption.Windows;
            });
            log.Info("Key unpaired");
        }

        public Tuple<string, int>[] Scan()
        {
            return service.state.BT.Scan().Select(r => Tuple.Create(r.Address.ToString(), r.RSSI)).ToArray();
        }

        public string Address { get { return Settings.PairedKeyIdentity?.Identity; } }
        public int RSSI { get { return (int)AvgRSSI; } }
        /// <summary>
        /// The cast truncates, e.g. AvgRSSI 76.4 gives RSSI 76 and RSSIOfPairedKey -76.
        /// </summary>
        public int RSSIOfPairedKey { get { return -(int)AvgRSSI; } }

        private double AvgRSSI
        {
            get
            {
                try
                {
                    // 0 also when no key is paired.
                    return Engine?.AvgRSSI ?? 0;
                }
                catch (InvalidOperationException)
                {
                    // No sample yet.
                    return 0;
                }
            }
        }

        /// <summary>
        /// The service reads no acceleration: a key reports only whether it moved.
        /// </summary>
        public int Accel { get { return 0; } }
        /// <summary>
        /// 0 until a battery level has been recorded.
        /// </summary>
        public int Battery { get { return service.battery?.Item2 ?? 0; } }
        /// <summary>
        /// No new read from the key; it returns the stored level.
        /// </summary>
        public int ReadBattery() { return Battery; }
        public DecisionType Decision { get { return Engine?.Decision ?? DecisionType.None; } }
        public DecisionType LastDecision { get { return Decision; } }
        public MotionType Motion { get { return MotionType.Steady; } }

        public void ResetDistribution()
        {
            // A window of LockRSSI ± 4, e.g. 76 gives 72 to 80.
            service._engineManager.SetRSSIRange(Settings.LockRSSI - 4, Settings.LockRSSI + 4, 1.5);
        }

        public Statistics StatsData { get { return service.state.Stats; } }

        public bool UpdateFirmware { get { return service.updateFirmware; } set { service.updateFirmware = value; } }

        /// <summary>
        /// A paired key fob in range whose firmware the service found older than the package.
        /// </summary>
        public bool CanFirmwareUpdate()
        {
            // IsKeyVisible is false without an engine, and there is none without
            // PairedKeyIdentity, so KeyType is read only once that is set.
            return IsKeyRegistered && IsKeyVisible && Settings.PairedKeyIdentity.KeyType == GateKeeperKeyType.KEYFOB && service.firmwarePrompted;
        }

        public int FirmwareUpdateProgress { get { return service.firmwareProgress; } }

        /// <summary>
        /// The UI's first read after an event sees true; later reads see false until the next
        /// event.
        /// </summary>
        public bool UpdatedNotification { get { var value = service.updatedNotification; service.updatedNotification = false; return value; } }
        public bool FirmwareAvailableNotification { get { var value = service.firmwareAvailableNotification; service.firmwareAvailableNotification = false; return value; } }
        public bool FirmwareUpdatedNotification { get { var value = service.firmwareUpdatedNotification; service.firmwareUpdatedNotification = false; return value; } }
        public bool FirmwareUpdatedFailedNotification { get { var value = service.firmwareUpdatedFailedNotification; service.firmwareUpdatedFailedNotification = false; return value; } }
        public bool DashboardNotification { get { var value = service.dashboardNotification; service.dashboardNotification = false; return value; } set { service.dashboardNotification = value; } }
        public bool PromptLogoutNotification { get; set; }

        public void CancelLogout()
        {
            // Stops the pending logout before its prompt is cleared.
            service.logoutDialogTimer.Stop();
            service.logoutDialogTimer.Enabled = false;
            PromptLogoutNotification = false;
            log.Info("Logout cancelled");
        }

        /// <summary>
        /// Greets a newly paired key fob: connects, reads its serial and beeps it.
        /// </summary>
        internal void ConnectReadSerialBeep(string identity)
        {
            var device = service.state.BT.Connect(BTAddress.Parse(identity), 7000);
            // No link within the wait: nothing is read or beeped.
            if (device == null)
                return;
            var key = new GKDevice(device);
            log.Info("Paired key serial: " + key.ReadSerial());
            key.Beep();
            // The greeting does not keep the link open.
            key.Disconnect();
        }
    }
}
