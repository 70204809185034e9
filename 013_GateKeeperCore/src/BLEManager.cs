/*
 * Turns BLE advertisement scans from key devices into lock, unlock and notification behavior for
 * the signed-in user. SetupBleAdapters builds the adapter list and IntializeBLEController wraps it
 * in a controller whose two callbacks both lead to ProcessScan. ProcessScan adjusts the RSSI,
 * checks the OTP in enterprise mode, feeds AIManager and turns the returned unlock probability
 * into a Lock, Unlock or NoChange decision that is recorded per adapter, across adapters and for
 * touching detection. For the current user's key, TrackedDeviceUpdated then runs motion tracking,
 * merges readings across adapters, counts consecutive lock decisions and applies the lock rules in
 * a fixed order. Three timers handle timed behavior: a visibility timer that locks when scans
 * stop, a one-shot lock delay and a periodic quick-unlock expiry check.
 */
namespace GateKeeper.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using GateKeeper.BLE;
    using GateKeeper.BLE.TI;
    using GateKeeper.BLE.Win;
    using GateKeeper.Common;
    using GateKeeper.Common.ServerDto;
    using GateKeeper.Core.HubAccess;
    using GateKeeper.Core.Util;
    using GateKeeper.DBSecure;
    using GateKeeper.DBSecure.Models;
    using GateKeeper.Native.Windows;
    using GateKeeper.Registry;

    /// <summary>
    /// Scan and decision state here is reached from adapter callbacks, timer callbacks and Task.Run
    /// work. Most collections are therefore concurrent, and the touching map and the visibility
    /// timer are guarded by explicit locks.
    /// </summary>
    public class BLEManager

    {
        /// <summary>
        /// Number of TIAdapter instances SetupBleAdapters creates on each call, before any Windows
        /// adapter is added.
        /// </summary>
        private const int MAX_TI_ADAPTERS = 4;

        /// <summary>
        /// Seconds a cached OTP result in OtpValidatedDevices is reused before ValidateScanForOTP
        /// checks the key again.
        /// </summary>
        private const double KEY_VALIDATION_TIME = 10;

        /// <summary>
        /// Largest number of entries kept in MotionDecisionHistory;
        /// TrackedDeviceUpdateMotionHistory drops the oldest entry when an enqueue goes past it.
        /// </summary>
        private const int MOTION_LOCK_BUFFER_SIZE = 50;

        private const string AI_SENSOR = "self";

        /// <summary>
        /// The motion rules compare with strictly greater, so at least 6 trailing Motion entries
        /// are needed.
        /// </summary>
        private const int MOTION_LOCK_COUNT = 5;

        /// <summary>
        /// Also compared with strictly greater, so 26 or more Motion entries out of at most 50 in
        /// the history.
        /// </summary>
        private const int MOTION_TOTAL_COUNT = 25;

        /// <summary>
        /// Lock-decision count at which an inactive user is locked without the motion check.
        /// </summary>
        private const int LOCK_COUNT_LONG = 25;

        /// <summary>
        /// Used while UserActive is true, so an active user needs twice as many consecutive lock
        /// readings as an inactive one.
        /// </summary>
        private const int LOCK_COUNT_INACTIVITY = 50; // Has to be greater than LOCK_COUNT_LONG

        /// <summary>
        /// Lock count that must be exceeded before the motion-based rule can lock an inactive user.
        /// </summary>
        private const int LOCK_COUNT = 5;

        /// <summary>
        /// GateKeeper keys from this firmware version on are subject to the motion rule;
        /// UpdateFirmware also sets the user's version to this value after a successful flash.
        /// </summary>
        private const int TARGET_FIRMWARE_VERSION = 153;

        private const int LOCK_AFTER_UNLOCK_TIME = 30;

        /// <summary>
        /// Cache for ValidateScanForOTP, keyed by device ID: when the OTP was last checked, the
        /// result, and the database device found, which is null when there is none.
        /// </summary>
        private readonly ConcurrentDictionary<string, (DateTime Time, bool Decision, GKDevice Device)> OtpValidatedDevices;

        /// <summary>
        /// Time-ordered record of the current user's MotionDecision for each tracked scan, from
        /// which the trailing and total motion counts are computed.
        /// </summary>
        private readonly ConcurrentQueue<(DateTime Time, MotionType Motion)> MotionDecisionHistory;

        /// <summary>
        /// For each device ID, the last Lock or Unlock decision recorded for each adapter. NoChange
        /// is never stored, so an entry only switches between Lock and Unlock.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<IBLEAdapter, DecisionType>> DeviceKeyDecisions;

        /// <summary>
        /// Latest decision and probabilities for the current user's key, keyed by the adapter that
        /// sent the scan. TrackedDeviceUpdateCurrentUserProbabilities combines them across
        /// adapters.
        /// </summary>
        private readonly ConcurrentDictionary<object, CurrentUserScanDataObject> CurrentUserScanData;

        /// <summary>
        /// Log of per-adapter decision changes pushed by UpdateDecisionHistory; it is constructed
        /// with 1024 as its size.
        /// </summary>
        internal FixedQueue<ScanDto> Scans;

        /// <summary>
        /// Latest decision and its local time for each device ID across all adapters; entries older
        /// than 60 seconds are removed on each update.
        /// </summary>
        internal ConcurrentDictionary<string, (DateTime Time, DecisionType Decision)> KeyAllDecisions;

        /// <summary>
        /// For each device ID, the end of the PIN-required window set in
        /// PostConnectNewUserDeviceSetup. The window is only renewed once the previous end has
        /// passed.
        /// </summary>
        internal ConcurrentDictionary<string, DateTime> PINRequiredTimeouts;

        /// <summary>
        /// Every service and setting below is fetched through this context on each access rather
        /// than cached here.
        /// </summary>
        private readonly IAppContext _context;

        /// <summary>
        /// Key that may be unlocked again quickly after a non-button lock, together with the lock
        /// time. It is cleared by the quick-unlock timer or by an expiry check.
        /// </summary>
        private QuickUnlockObject _quickUnlockDevice;

        /// <summary>Represents the lock delay timer</summary>
        private System.Threading.Timer LockDelayTimer;

        /// <summary>Represents the device visibility timer</summary>
        private System.Timers.Timer DeviceVisibilityTimer;

        /// <summary>
        /// Fires every 5 seconds while started and clears the quick-unlock device once it is older
        /// than QuickReturnTimeout.
        /// </summary>
        private System.Timers.Timer QuickUnlockTimer;

        /// <summary>
        /// Running count of processed scans. It wraps back to 1 after 1000 and throttles log
        /// output.
        /// </summary>
        private int ScanCounter;

        /// <summary>
        /// Set when a lock delay timer is started and cleared when that timer fires or is
        /// cancelled. It selects the lock-delay waiting message.
        /// </summary>
        private bool isLockDelayMessage;

        /// <summary>
        /// True when an inactive user has passed LOCK_COUNT and the merged decision says Lock, but
        /// the motion rule has not agreed yet.
        /// </summary>
        private bool isMotionMessage;

        /// <summary>
        /// Cleared at the start of each tracked update and passed to TrackedDeviceSendNotifications
        /// as the lowest-priority message flag.
        /// </summary>
        private bool isSignalMessage;

        /// <summary>
        /// Mirrors the merged lock decision while the user is active, meaning the lock waits for
        /// activity to stop or for LOCK_COUNT_INACTIVITY.
        /// </summary>
        private bool isActivityMessage;

        /// <summary>
        /// Local time of the first lock decision in the current unbroken run, and null whenever the
        /// run resets. An inactive user is locked once this run lasts longer than
        /// DeviceVisibilityTimeout seconds.
        /// </summary>
        private DateTime? FirstLockDecisionTime;

        /// <summary>
        /// Readers copy this into a local before use, because the quick-unlock timer thread can set
        /// it to null between a check and its use.
        /// </summary>
        internal QuickUnlockObject QuickUnlockDevice
        {
            get
            {
                return this._quickUnlockDevice;
            }

            set
            {
                this._quickUnlockDevice = value;
            }
        }

        /// <summary>The bluetooth low energy object</summary>
        private BLEController BLE { get; set; }

        /// <summary>Gets a value indicating whether the pause locking is enabled</summary>
        internal bool PauseLocking { get; private set; }

        /// <summary>Gets a value indicating whether the pause button locking is enabled</summary>
        internal bool PauseButtonLocking { get; private set; }

        internal int UnlockTrainTime { get; private set; }

        internal int LockTrainTime { get; private set; }

        /// <summary>Gets the list of bluetooth low energy adapters</summary>
        internal List<IBLEAdapter> BLEAdaptersList
        {
            // Builds a new list on every read and returns an empty list when no controller exists.
            get
            {
                var r = new List<IBLEAdapter>();
                if (this.BLE == null)
                {
                    return r;
                }

                foreach (var a in this.BLE.FindAllActiveAdapters())
                {
                    r.Add(a);
                }

                return r;
            }
        }

        /// <summary>Requests if the bluetooth is scanning</summary>
        /// <returns>true if the bluetooth is scanning, false otherwise</returns>
        internal bool IsScanning
        {
            get { return this.BLE != null && this.BLE.IsScanning; }
        }

        internal bool HasBLE
        {
            get { return this.BLE != null; }
        }

        internal string BLEAdapterName
        {
            // Null when there is no controller or no active adapter.
            get { return this.BLE?.FindActiveAdapter()?.Name; }
        }

        /// <summary>
        /// Inverted motion probability above which a reading counts as Motion, applied to the value
        /// returned by TrackedDeviceUpdateMotionTracking.
        /// </summary>
        private double MOTION_THRESH = 0.6;

        /// <summary>
        /// Device types treated as BLE keys for quick unlock and for the switch-user dialog.
        /// </summary>
        public readonly List<GateKeeper.Common.DeviceType> BLE_DEVICE_TYPES = new List<GateKeeper.Common.DeviceType> { GateKeeper.Common.DeviceType.GateKeeper, GateKeeper.Common.DeviceType.CliqUE, GateKeeper.Common.DeviceType.CliqUEBurn, GateKeeper.Common.DeviceType.ECO, GateKeeper.Common.DeviceType.ECOBurn };

        /// <summary>
        /// Guards creation, reset and disposal of DeviceVisibilityTimer. These happen on scan
        /// threads and on the timer's own Elapsed thread.
        /// </summary>
        private readonly object _deviceVisibilityTimerLock = new object();

        /// <summary>
        /// Maps a device ID to the last UTC time it was seen touching. It is only accessed under a
        /// lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, DateTime> _touchingDevices = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Touching entries not refreshed within 2 seconds are pruned.
        /// </summary>
        private readonly TimeSpan _touchExpiry = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Creates the quick-unlock timer without starting it; StartQuickUnlockTimer starts it once
        /// the controller is initialized.
        /// </summary>
        public BLEManager(IAppContext context)
        {
            this._context = context;
            this.OtpValidatedDevices = new ConcurrentDictionary<string, (DateTime, bool, GKDevice)>();
            this.Scans = new FixedQueue<ScanDto>(1024);
            this.DeviceKeyDecisions = new ConcurrentDictionary<string, ConcurrentDictionary<IBLEAdapter, DecisionType>>();
            this.KeyAllDecisions = new ConcurrentDictionary<string, (DateTime, DecisionType)>();
            this.MotionDecisionHistory = new ConcurrentQueue<(DateTime, MotionType)>();
            this.CurrentUserScanData = new ConcurrentDictionary<object, CurrentUserScanDataObject>();
            this.PINRequiredTimeouts = new ConcurrentDictionary<string, DateTime>();
            this.QuickUnlockTimer = new System.Timers.Timer(5 * 1000) { AutoReset = true };
            this.QuickUnlockTimer.Elapsed += this.QuickUnlockTimer_Elapsed;
        }

        private NotificationsManager NotificationsManager
        {
            get { return this._context.NotificationsManager; }
        }

        private GKSettings CurrentSettings
        {
            get { return this._context.CurrentSettings; }
        }

        private ExternalApiManager ExternalApiManager
        {
            get { return this._context.ExternalApiManager; }
        }

        private AIManager AIManager
        {
            get { return this._context.AIManager; }
        }

        private DBAccessSecure DBAccessSecure
        {
            get { return this._context.DBAccessSecure; }
        }

        private ConnectedUser CurrentUser
        {
            get { return this._context.CurrentUser; }
        }

        private ServerSync Server
        {
            get { return this._context.Server; }
        }

        private SecurityManager SecurityManager
        {
            get { return this._context.SecurityManager; }
        }

        private SettingsManager SettingsManager
        {
            get { return this._context.SettingsManager; }
        }

        private ResourceManager ResourceManager
        {
            get { return this._context.ResourceManager; }
        }

        private bool UserActive
        {
            get { return this._context.UserActive; }
        }

        private CultureInfo CurrentCultureInfo
        {
            get { return this._context.CurrentCultureInfo; }
        }

        private UserManager UserManager
        {
            get { return this._context.UserManager; }
        }

        #region BLE

        /// <summary>
        /// Stops and drops the controller. IntializeBLEController only builds a new controller when
        /// this is null, so this must run before a reinitialization.
        /// </summary>
        internal void StopBLE()
        {
            BLE?.Stop();
            BLE = null;
        }

        internal List<IBLEAdapter> SetupBleAdapters()
        {
            // DisposeAll runs before the enabled check, so it runs even when BLE is disabled and
            // no new adapters are created.
            TIAdapter.DisposeAll();

            // Honor BLE enabled toggle: do not create any adapters when disabled.
            if (!RegistryAccess.IsBLEEnabled)
            {
                LogHelper.Info("BLE is disabled in settings, skipping adapter setup.");
                return new List<IBLEAdapter>();
            }

            var adapters = new List<IBLEAdapter>();
            // Four TI adapters are always created. The Windows adapter is added only on Windows 10
            // or later, not on a server OS, and with Windows Bluetooth enabled in the registry,
            // giving 4 or 5 adapters.
            for (var i = 0; i < MAX_TI_ADAPTERS; i++)
            {
                var adapter = new TIAdapter();
                adapters.Add(adapter);
            }

            if (OSInfo.IsWindows10OrAboveAndNotServer && RegistryAccess.WinBluetoothEnabled)
            {
                adapters.Add(new WindowsAdapter());
            }

            LogHelper.Info($"Setup {adapters.Count} BLE adapters");

            return adapters;
        }

        internal async Task IntializeBLEController(List<IBLEAdapter> adapters)
        {
            // A second call while a controller exists returns without using the adapters passed
            // in.
            if (BLE != null)
            {
                return;
            }

            // Both callbacks lead to ProcessScan; TrackedDeviceUpdated calls it itself before its
            // current-user steps.
            BLE = new BLEController(adapters)
            {
                // ProcessScan should always be called regardless of context
                ScanReceived = (s, e) =>
                {
                    this.ProcessScan(s, e);
                },
                TrackedDeviceUpdated = TrackedDeviceUpdated,
            };

            // Start the QuickUnlockTimer only if BLE is enabled (StartQuickUnlockTimer handles that).
            bool isBleEnabled = RegistryAccess.IsBLEEnabled;
            // The controller starts 200 ms after creation, with the enabled flag read once above.
            // The quick-unlock timer is started only after this.
            await Task.Delay(200).ContinueWith(_ => BLE?.Start(isBleEnabled));
            StartQuickUnlockTimer(isBleEnabled);
        }

        internal void ClearTrackedDevice()
        {
            // Requires a controller; with BLE null this dereference throws, unlike the
            // null-tolerant wrappers below.
            this.BLE.TrackedDevice = null;
        }

        internal IEnumerable<IBLEAdapter> FindAllActiveAdapters()
        {
            // These wrappers return an empty sequence, or false for Ping, when no controller
            // exists.
            return BLE?.FindAllActiveAdapters() ?? Enumerable.Empty<IBLEAdapter>();
        }

        internal IEnumerable<DevicePairInfo> GetNearbyDevices(int minimumRSSI, int maxDevices)
        {
            return BLE?.GetNearbyDevices(minimumRSSI, maxDevices) ?? Enumerable.Empty<DevicePairInfo>();
        }

        internal bool Ping(string deviceID)
        {
            return BLE?.Ping(deviceID) ?? false;
        }

        internal List<string> GetTouchingDevices()
        {
            // Prunes before reading, so entries older than 2 seconds never appear even when no new
            // scans arrive.
            var now = DateTime.UtcNow;
            lock (_touchingDevices)
            {
                PruneExpiredTouchingDevices(now);
                return _touchingDevices.Keys.ToList();
            }
        }
        #endregion BLE

        /// <summary>Sets a boolean value indicating whether to pause button locking</summary>
        /// <param name="value">the boolean value</param>
        internal void SetPauseButtonLocking(bool value)
        {
            PauseButtonLocking = value;
        }

        /// <summary>Sets a boolean value indicating whether to pause locking</summary>
        /// <param name="value">the boolean value</param>
        internal void SetPauseLocking(bool value)
        {
            PauseLocking = value;
        }

        internal void SetUnlockTrainTime(int value)
        {
            UnlockTrainTime = value;
        }

        internal void SetLockTrainTime(int value)
        {
            LockTrainTime = value;
        }

        internal void ClearScanCounter()
        {
            Interlocked.Exchange(ref ScanCounter, 0);
        }

        /// <summary>
        /// Returns the decision and unlock probability for a scan, or null when the scan is
        /// ignored. That happens with no scanning controller, a missing device ID or adapter, a
        /// failed enterprise OTP check, random sampling of other keys, or no probability yet from
        /// AIManager. The sender must be an IBLEAdapter.
        /// </summary>
        internal (DecisionType Decision, double Probability)? ProcessScan(object sender, GKScanData scan)
        {
            if (this.BLE == null || !this.BLE.IsScanning)
            {
                LogHelper.Debug("ProcessScan skipped: BLE not scanning.");
                return null;
            }

            if (string.IsNullOrEmpty(scan.DeviceID) || sender == null)
            {
                LogHelper.Warn("ProcessScan: ignoring invalid scan (missing DeviceID or adapter).");
                return null;
            }

            // Shifts the RSSI by the Sensitivity setting in place, so AIManager and later readers
            // such as user.Signal see the adjusted value; for example, RSSI -70 with Sensitivity 5
            // becomes -65.
            scan.RSSI += CurrentSettings.Sensitivity;

            // The counter goes from 1 to 1000 and then restarts at 1. The value returned by
            // Increment drives the log, which fires at 200, 400, 600, 800 and 1000.
            var nextScanCount = Interlocked.Increment(ref ScanCounter);
            if (nextScanCount > 1000)
            {
                Interlocked.Exchange(ref ScanCounter, 1);
            }

            if (nextScanCount % 200 == 0)
            {
                LogHelper.Info("Processing scans");
            }

            var adapter = (IBLEAdapter)sender;

            // This if for admins claiming keys
            if (CurrentSettings.IsEnterprise && !ValidateScanForOTP(scan))
            {
                return null;
            }

            // The sample is deposited before the sampling step below, so AIManager receives every
            // valid scan, including those for other keys that are then dropped.
            this.AIManager.DepositRSSISample(adapter, scan.DeviceType, scan.DeviceID, scan.Time, scan.RSSI, 0, scan.Button);

            // For keys other than the current user's, about 90% of scans stop here, namely those
            // where NextDouble exceeds 0.1.
            if ((this.CurrentUser?.DeviceIdentifier != scan.DeviceID) && (_rng.Value.NextDouble() > 0.1))
            {
                // skip some scans for non-current-users to reduce load on UI and process; keep all scans for current user
                return null;
            }

            var p = this.AIManager.GetUnlockProbability(adapter, scan.DeviceType, scan.DeviceID);
            if (!p.HasValue)
            {
                return null;
            }

            // Each of the steps below uses the decision derived from this one adapter's
            // probability.
            var decision = ComputeDecision(p.Value);

            // Records the per-adapter change history, then the cross-adapter decision, then the
            // touching state.
            UpdateDecisionHistory(scan, (IBLEAdapter)sender, decision);

            UpdateGlobalDecision(scan, decision);

            UpdateTouchingDevices(adapter, scan);

            return (decision, p.Value);
        }

        /// <summary>
        /// Returns whether a scan's OTP is accepted. The first scan of a device loads it from the
        /// database and checks it; later scans reuse the cached answer for KEY_VALIDATION_TIME
        /// seconds. A device missing from the database counts as valid, and any exception gives
        /// false.
        /// </summary>
        internal bool ValidateScanForOTP(GKScanData scan)
        {
            try
            {
                var now = DateTime.Now;
                if (!this.OtpValidatedDevices.TryGetValue(scan.DeviceID, out var cached))
                {
                    // RunSync blocks the scanning thread until the database lookup completes.
                    var dbDevice = AsyncHelper.RunSync(() => this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == scan.DeviceID, false));
                    var valid = dbDevice?.ValidateOTP(scan.OTP, scan.Count) ?? true;
                    // TryAdd does nothing if another thread cached this ID first; the result
                    // computed here is still returned.
                    this.OtpValidatedDevices.TryAdd(scan.DeviceID, (now, valid, dbDevice));
                    if (dbDevice != null && !valid)
                    {
                        LogHelper.Warn("Key failed validation " + scan.DeviceID);
                    }
                    return valid;
                }
                else
                {
                    var (time, valid, device) = cached;
                    // For example, with an entry cached at 0 s, a scan at 11 s re-checks a known
                    // device, while a scan at 9 s returns the cached answer.
                    if ((now - time).TotalSeconds > KEY_VALIDATION_TIME)  // force a check
                    {
                        if (device == null)
                        {
                            // For an unknown device the database is only queried again after 120
                            // seconds. Between 10 and 120 seconds, the entry and its time are kept
                            // and the answer stays true.
                            if ((now - time).TotalSeconds > 120) // Only look for a device every 2 minutes
                            {
                                device = AsyncHelper.RunSync(() => this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == scan.DeviceID, false));
                            }
                            else
                            {
                                return valid;
                            }
                        }
                        var valid2 = device?.ValidateOTP(scan.OTP, scan.Count) ?? true;
                        // TryUpdate replaces the entry only if it still equals the snapshot read
                        // above, so if another thread refreshed it first this write is dropped;
                        // the new result is returned either way.
                        this.OtpValidatedDevices.TryUpdate(scan.DeviceID, (now, valid2, device), cached);
                        if (device != null && !valid2)
                        {
                            LogHelper.Warn("Key failed re-validation " + scan.DeviceID);
                        }
                        return valid2;
                    }
                    return valid;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, rejects the scan.
                LogHelper.Error(ex, "ValidateScanForOTP failed for " + scan.DeviceID);
                return false;
            }
        }

        // Misc helper methods

        internal DecisionType ComputeDecision(double value)
        {
            // Maps a probability to a decision using two thresholds. A value below LockSensitivity
            // gives Lock, a value above UnlockSensitivity gives Unlock, and anything else,
            // including exact equality, gives NoChange. With thresholds 0.3 and 0.7, 0.5 gives
            // NoChange and 0.75 gives Unlock.
            var decision = DecisionType.NoChange;
            if (value < CurrentSettings.LockSensitivity)
            {
                decision = DecisionType.Lock;
            }
            else if (value > CurrentSettings.UnlockSensitivity)
            {
                decision = DecisionType.Unlock;
            }

            return decision;
        }

        internal void UpdateDecisionHistory(GKScanData scan, IBLEAdapter adapter, DecisionType decision)
        {
            // Adds to Scans only when an adapter's decision for a key changes to Lock or Unlock.
            // Repeated decisions and NoChange leave both Scans and the stored decision alone, so
            // the sequence Lock, NoChange, Lock pushes one entry.
            var deviceKeyDecisions = DeviceKeyDecisions.GetOrAdd(scan.DeviceID, _ => new ConcurrentDictionary<IBLEAdapter, DecisionType>());

            // If nothing recorded yet for this adapter/key, or this is a fresh decision, update
            if (!deviceKeyDecisions.TryGetValue(adapter, out var adapterDecision) ||
                decision != adapterDecision)
            {
                // Don't record NoChange results
                if (decision != DecisionType.NoChange)
                {
                    // Always record only real changes (Lock/Unlock)
                    this.Scans.Push(new ScanDto
                    {
                        DateTime = scan.Time,
                        DeviceAddress = scan.DeviceID,
                        Decision = (int)decision
                    });

                    deviceKeyDecisions[adapter] = decision;
                }
            }
        }

        /// <summary>
        /// Updates the overall decision map used by the external API and telemetry,
        /// and cleans up stale entries older than a stats window.
        /// </summary>
        internal void UpdateGlobalDecision(GKScanData scan, DecisionType decision)
        {
            // Notifies ExternalApiManager on a key's first decision and whenever the decision
            // differs from the last one, NoChange included, then stores it with the local time.
            var now = DateTime.Now;

            // Add or update the latest decision for this device
            if (this.KeyAllDecisions.TryGetValue(scan.DeviceID, out var prev))
            {
                if (decision != prev.Decision)
                {
                    this.ExternalApiManager.UpdateDecisionChangedEvents(scan.DeviceID, decision);
                }
            }
            else
            {
                this.ExternalApiManager.UpdateDecisionChangedEvents(scan.DeviceID, decision);
            }

            this.KeyAllDecisions[scan.DeviceID] = (now, decision);

            // Clean up stale entries (>60s) so long-running sessions don't blow up memory
            foreach (var kvp in this.KeyAllDecisions)
            {
                // Removing while enumerating is allowed on ConcurrentDictionary. The entry just
                // written carries the current time, so it is never removed here.
                if ((now - kvp.Value.Time).TotalSeconds > 60)
                {
                    this.KeyAllDecisions.TryRemove(kvp.Key, out _);
                }
            }
        }

        /// <summary>
        /// Tracks which devices are currently "touching" based on AIManager's
        /// touching-keys state, and automatically expires old entries so the
        /// touching badge can fade in the UI.
        /// </summary>
        internal void UpdateTouchingDevices(IBLEAdapter sender, GKScanData scan)
        {
            // Check if this deviceID is currently flagged as touching for this adapter/device-type
            var touchingKeys = this.AIManager.GetTouchingKeys(sender, scan.DeviceType);
            // A key counts as touching only if AIManager lists it for this adapter and device
            // type, so a scan from an adapter that does not list it removes the entry.
            var isTouching = touchingKeys.Contains(scan.DeviceID);

            var now = DateTime.UtcNow;
            lock (_touchingDevices)
            {
                if (isTouching)
                {
                    // Refresh or add
                    _touchingDevices[scan.DeviceID] = now;
                }
                else
                {
                    // Device is no longer touching - remove it immediately
                    _touchingDevices.Remove(scan.DeviceID);
                }

                PruneExpiredTouchingDevices(now);
            }
        }

        /// <summary>Removes touching device entries older than <see cref="_touchExpiry"/>.</summary>
        private void PruneExpiredTouchingDevices(DateTime now)
        {
            // Keys are copied into a list first because removing from a Dictionary while
            // enumerating it throws. The caller must hold the lock on _touchingDevices.
            foreach (var key in _touchingDevices
                .Where(kvp => (now - kvp.Value) > _touchExpiry)
                .Select(kvp => kvp.Key)
                .ToList())
            {
                _touchingDevices.Remove(key);
            }
        }

        /// <summary>
        /// Runs the full per-scan pipeline for the current user's key. The message flags are
        /// cleared first so only this scan's steps can set them, and ignored scans or other keys
        /// stop after ProcessScan. Probabilities are merged before Decision is read into
        /// shouldLock, and the lock count is updated before the lock rules read it. Notifications
        /// are chosen last from the flags those rules set.
        /// </summary>
        internal void TrackedDeviceUpdated(object sender, GKScanData scan)
        {
            this.isSignalMessage = false;
            this.isMotionMessage = false;
            this.isActivityMessage = false;

            var result = ProcessScan(sender, scan);
            if (result == null || this.CurrentUser?.DeviceIdentifier != scan.DeviceID)
            {
                return;
            }

            (var probability, var decision) = (result.Value.Probability, result.Value.Decision);

            // Update motion detection
            var motionProbability = TrackedDeviceUpdateMotionTracking(sender, scan);

            // Update the current user with the scan
            TrackedDeviceUpdateCurrentUserScanData(sender, decision, probability, motionProbability.HasValue ? motionProbability.Value : 0);

            // Update device visibility timeout
            TrackedDeviceUpdateResetDeviceVisibilityTimer();

            // Battery and firmware persistence runs on a background task, so this call does not
            // wait for the database or the server.
            TrackedDeviceUpdateConnectedDeviceIfBatteryChanged(scan);

            // Samples get deposited const for each device (unlock & motion), so
            // the motion/unlock probabilities should not change between devices
            TrackedDeviceUpdateCurrentUserProbabilities(scan, decision, probability, motionProbability.HasValue ? motionProbability.Value : 0);

            if (this.CurrentUser != null)
            {
                // Reads CurrentUser.MotionDecision, which the probability merge just set.
                TrackedDeviceUpdateMotionHistory(scan);
            }

            // These read the decision merged across adapters; this scan's own decision is only
            // passed to the delay-timer step.
            bool shouldLock = this.CurrentUser?.Decision == DecisionType.Lock;
            bool shouldUnlock = this.CurrentUser?.Decision == DecisionType.Unlock;

            // Update inactivity timeout
            TrackedDeviceUpdateLockCount(shouldLock);

            // Perform proximity / inactivity lock-decision
            TrackedDeviceEvaluateProximityAndInactivityLockDecision(shouldLock);

            // Perform update to lock decision based on the button
            TrackedDeviceEvaluateButtonLock(scan);

            // Stop lock delay if needed
            TrackedDeviceEvaulateClearDelayLockTimer(decision);

            // Write to console
            if (this.CurrentUser != null)
            {
                TrackedDeviceUpdateLog(scan);
            }

            // Update external API
            if (this.CurrentUser != null)
            {
                TrackedDeviceUpdateExternalApi(scan, shouldLock, shouldUnlock);
            }

            // Update the notifications
            if (this.CurrentUser != null)
            {
                TrackedDeviceSendNotifications(this.isLockDelayMessage, this.isActivityMessage, this.isMotionMessage, this.isSignalMessage);
            }
        }

        /// <summary>
        /// Deposits the motion sample, then returns one minus the motion probability, or null when
        /// AIManager has none; callers use 0 in that case. For example, a probability of 0.3
        /// returns 0.7, which exceeds MOTION_THRESH and counts as Motion.
        /// </summary>
        internal double? TrackedDeviceUpdateMotionTracking(object sender, GKScanData scan)
        {
            // Update motion detection
            this.AIManager.DepositMotionSample((IBLEAdapter)sender, scan.DeviceType, scan.DeviceID, scan.Time, scan.Motion, scan.Button);
            var motionProbability = this.AIManager.GetMotionProbability((IBLEAdapter)sender, scan.DeviceType, scan.DeviceID);
            return motionProbability.HasValue ? 1 - motionProbability.Value : (double?)null;
        }

        /// <summary>
        /// Stores this adapter's latest reading, replacing any earlier one. It is stamped with the
        /// local time so the merge can detect and refresh stale entries.
        /// </summary>
        internal void TrackedDeviceUpdateCurrentUserScanData(object sender, DecisionType decision, double probability, double motionProbability)
        {
            // GateKeeper takes the combined probability of all active adapters on every scan
            // so use each active adapter individually with the global max to determine the connected user
            var newUserData = new CurrentUserScanDataObject(decision, motionProbability > MOTION_THRESH ? MotionType.Motion : MotionType.NoMotion, probability, motionProbability, DateTime.Now);
            CurrentUserScanData.AddOrUpdate(sender, newUserData, (k, p) => newUserData);
        }

        /// <summary>
        /// Runs only when the user's stored battery value is above 100. The scan's battery and
        /// firmware are then compared with the database record on a background task. If they
        /// differ, the record is saved and, when the hub is connected, sent to the server. Values
        /// are copied to locals first so the task does not read the user object later, and failures
        /// are only logged.
        /// </summary>
        internal void TrackedDeviceUpdateConnectedDeviceIfBatteryChanged(GKScanData scan)
        {
            var cu = this.CurrentUser;

            // Kick off persistence/sync in the background without blocking the BLE thread.
            // Only trigger if the device battery is charging
            if (cu?.Battery > 100)
            {
                var deviceIdentifier = cu.DeviceIdentifier;
                var userId = cu.UserID;
                var battery = scan.Battery;
                var firmwareVersion = scan.FirmwareVersion;

                if (deviceIdentifier == null)
                    return;

                Task.Run(async () =>
                {
                    try
                    {
                        var device = await this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == deviceIdentifier);
                        if (device != null)
                        {
                            if (device.Battery != battery || device.FirmwareVersion != firmwareVersion)
                            {
                                device.Battery = battery;
                                device.FirmwareVersion = firmwareVersion;

                                await DBAccessSecure.UpdateDeviceAsync(device);

                                if (this.Server.HubInfo.Status == ServerStatus.Connected)
                                {
                                    // PutDevice may still perform outbound HTTP; keep it off the BLE thread.
                                    await Server.PutDevice(userId, device, false);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.Warn("Background device update failed: " + e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Appends the user's motion decision, trims the queue to 50 entries and recounts.
        /// ConcurrentQueue enumerates oldest first, so the consecutive count is the run at the
        /// newest end: Motion, NoMotion, Motion, Motion gives 2 consecutive and 3 total.
        /// </summary>
        internal void TrackedDeviceUpdateMotionHistory(GKScanData scan)
        {
            // Update MotionDecisionHistory
            this.MotionDecisionHistory.Enqueue((scan.Time, this.CurrentUser.MotionDecision));

            // Removing one entry for each enqueue keeps the queue at MOTION_LOCK_BUFFER_SIZE
            // between tracked scans.
            if (this.MotionDecisionHistory.Count > MOTION_LOCK_BUFFER_SIZE)
            {
                // Remove the oldest
                this.MotionDecisionHistory.TryDequeue(out var _); // store in junk to avoid the warning
            }

            // Calculate the motion consecutive and total counts
            int motionTotalCount = 0;
            int motionConsecutiveCount = 0;

            foreach (var (_, motion) in this.MotionDecisionHistory)
            {
                if (motion == MotionType.Motion)
                {
                    motionTotalCount++;
                    motionConsecutiveCount++;
                }
                else
                {
                    motionConsecutiveCount = 0;
                }
            }

            Manager.Instance.UpdateCurrentUser(user =>
            {
                user.MotionConsecutiveCount = motionConsecutiveCount;
                user.MotionTotalCount = motionTotalCount;
            });
        }

        /// <summary>
        /// Locks on any scan with a button value above zero, independent of proximity decisions,
        /// unless the button lock method is None or either pause flag is set. It passes true where
        /// the delay path passes the stored button flag.
        /// </summary>
        internal void TrackedDeviceEvaluateButtonLock(GKScanData scan)
        {
            if ((scan.Button > 0) && (this.CurrentSettings.ButtonLockMethod != LockMethod.None) && !this.PauseLocking && !this.PauseButtonLocking)
            {
                this.SecurityManager.PerformLock(this.CurrentSettings.ButtonLockMethod, true, "Button Lock");
            }
        }

        internal void TrackedDeviceUpdateLog(GKScanData scan)
        {
            // Reads the shared counter directly, so about every 20th processed scan across all
            // keys is logged, not every 20th tracked scan. The key ID and token go through masking
            // helpers.
            if ((this.ScanCounter % 20) == 0)
            {
                if (this.CurrentUser is ConnectedUser cu)
                {
                    var logEntry = $"Type={scan.DeviceType}, ID={scan.DeviceID.MaskSecret()}, RSSI={scan.RSSI}, Motion={scan.Motion}, Battery={scan.Battery}, Version={scan.FirmwareVersion}, Button={scan.Button}, AdvMode={scan.AdvMode}, Count={scan.Count}, OTP={scan.OTP}" +
                        $", Unlock/Motion={cu.UnlockProbability:N2}/{cu.MotionProbability:N2}, " +
                        $"LockConsec={cu.LockCount}, " +
                        $"Motion Consec/Total={cu.MotionConsecutiveCount}/{cu.MotionTotalCount}, " +
                        $"UserActive={this.UserActive}, " +
                        $"Token=" + CommonUtilities.MaskSecret((Guid?)cu.Token);
                    LogHelper.Info(logEntry);
                }
            }
        }

        /// <summary>
        /// Reports Lock, Unlock or NoChange from the merged current-user decision; the ID check
        /// repeats the one in TrackedDeviceUpdated.
        /// </summary>
        internal void TrackedDeviceUpdateExternalApi(GKScanData scan, bool shouldLock, bool shouldUnlock)
        {
            if (scan.DeviceID == this.CurrentUser?.DeviceIdentifier)
            {
                if (shouldLock)
                {
                    this.ExternalApiManager.UpdateConnectedDecisionEvents(DecisionType.Lock);
                }
                else if (shouldUnlock)
                {
                    this.ExternalApiManager.UpdateConnectedDecisionEvents(DecisionType.Unlock);
                }
                else
                {
                    this.ExternalApiManager.UpdateConnectedDecisionEvents(DecisionType.NoChange);
                }
            }
        }

        /// <summary>
        /// Picks one message by priority: disabled proximity locking first, then the lock delay,
        /// activity, motion and signal, otherwise none. Setting Message to null clears any earlier
        /// text.
        /// </summary>
        internal void TrackedDeviceSendNotifications(bool isLockDelayMessage, bool isActivityMessage, bool isMotionMessage, bool isSignalMessage)
        {
            if (this.CurrentSettings.ProximityLockMethod == LockMethod.None)
            {
                this.CurrentUser.Message = "Proximity locking is disabled";
            }
            else if (isLockDelayMessage)
            {
                this.CurrentUser.Message = "Waiting on Lock Delay Timeout";
            }
            else if (isActivityMessage)
            {
                this.CurrentUser.Message = "Waiting on computer activity to stop";
            }
            else if (isMotionMessage)
            {
                this.CurrentUser.Message = "Waiting on motion detection";
            }
            else if (isSignalMessage)
            {
                this.CurrentUser.Message = "Waiting on consecutive lock decisions";
            }
            else
            {
                this.CurrentUser.Message = null;
            }
        }

        /// <summary>
        /// Counts consecutive tracked scans whose merged decision is Lock, while proximity locking
        /// is on and not paused. Any other scan resets the count to 0 and clears
        /// FirstLockDecisionTime, so Lock, Lock, Unlock, Lock leaves LockCount at 1.
        /// </summary>
        internal void TrackedDeviceUpdateLockCount(bool shouldLock)
        {
            // Only if ProximityLocking is enabled
            if (shouldLock && (this.CurrentSettings.ProximityLockMethod != LockMethod.None) && !this.PauseLocking)
            {
                if (this.CurrentUser != null)
                {
                    this.CurrentUser.LockCount++;
                }

                if (this.FirstLockDecisionTime == null)
                {
                    this.FirstLockDecisionTime = DateTime.Now;
                }
            }
            else
            {
                if (this.CurrentUser != null)
                {
                    this.CurrentUser.LockCount = 0;
                }

                this.FirstLockDecisionTime = null;
            }
        }

        /// <summary>
        /// An active user is locked only at LOCK_COUNT_INACTIVITY. An inactive user is locked at
        /// LOCK_COUNT_LONG or when the lock run is older than DeviceVisibilityTimeout seconds;
        /// beyond LOCK_COUNT the motion rule decides. For example, an inactive user with LockCount
        /// 6 on current GateKeeper firmware in Normal mode locks only with more than 5 trailing and
        /// more than 25 total Motion entries.
        /// </summary>
        internal void TrackedDeviceEvaluateProximityAndInactivityLockDecision(bool shouldLock)
        {
            if ((this.CurrentSettings.ProximityLockMethod != LockMethod.None) && !this.PauseLocking)
            {
                // Only perform inactivity timeout lock if needed
                if (this.UserActive)
                {
                    // Set only on the active path, so the message reports waiting for activity
                    // only while the user is active.
                    this.isActivityMessage = shouldLock;
                    // Because LockCount resets on any non-lock scan, this needs 50 lock scans in a
                    // row.
                    if (this.CurrentUser?.LockCount >= LOCK_COUNT_INACTIVITY)
                    {
                        this.TrackedDeviceLockOrStartDelay("Proximity Lock", "Proximity");
                    }
                }
                else if (this.CurrentUser?.LockCount >= LOCK_COUNT_LONG ||
                        (this.FirstLockDecisionTime != null && ((DateTime.Now - this.FirstLockDecisionTime.Value).TotalSeconds > this.CurrentSettings.DeviceVisibilityTimeout)))
                {
                    // If not active enough for LOCK_COUNT_INACTIVITY, still
                    // Lock if LOCK_COUNT_LONG is reached,
                    // OR if it's been longer than the user's device visibility timeout since the first lock reading
                    this.TrackedDeviceLockOrStartDelay("Proximity Lock", "Proximity");
                }
                else if (this.CurrentUser?.LockCount > LOCK_COUNT)
                {
                    // If we are beyond the inital LOCK_COUNT look at motion detection as well
                    bool motionLockDecision = false;

                    // If the keyfob Firmware is less than TARGET_FIRMWARE_VERSION then don't do the motion detection piece
                    if ((this.CurrentUser.FirmwareVersion < TARGET_FIRMWARE_VERSION) || (this.CurrentUser.DeviceType != GateKeeper.Common.DeviceType.GateKeeper))
                    {
                        // Keys below TARGET_FIRMWARE_VERSION and other device types skip the
                        // motion rule and lock as soon as LockCount exceeds LOCK_COUNT.
                        motionLockDecision = true;
                    }
                    else
                    {
                        // Evaluate motion values
                        var motionConsecCount = this.CurrentUser.MotionConsecutiveCount;
                        var motionTotalCount = this.CurrentUser.MotionTotalCount;
                        // A MotionLockSensitivity of 0 needs both counts, 1 needs only the total,
                        // and any other value needs either one.
                        var motionThresh = this.CurrentSettings.MotionLockSensitivity;

                        // If 0 then this is 'Normal'
                        if (motionThresh == 0)
                        {
                            motionLockDecision = (motionConsecCount > MOTION_LOCK_COUNT) && (motionTotalCount > MOTION_TOTAL_COUNT);
                        }
                        else if (motionThresh == 1)
                        {
                            // This is 'Relaxed'
                            motionLockDecision = motionTotalCount > MOTION_TOTAL_COUNT;
                        }
                        else
                        {
                            // This is 'Cautious'
                            motionLockDecision = (motionConsecCount > MOTION_LOCK_COUNT) || (motionTotalCount > MOTION_TOTAL_COUNT);
                        }
                    }

                    // If we should not motion lock and we meet the standard lock threshold then note that we are waiting on motion detection
                    this.isMotionMessage = !motionLockDecision && shouldLock;

                    // Unlike the other proximity paths, this asks TrackedDeviceLockOrStartDelay to
                    // show the lock-delay message.
                    if (motionLockDecision)
                    {
                        this.TrackedDeviceLockOrStartDelay("Proximity Lock", "Proximity", true);
                    }
                }
            }
        }

        /// <summary>
        /// With LockDelay 0 this locks at once using the proximity method and a non-button flag.
        /// Otherwise it starts the delay timer, which does nothing if one is already running, and
        /// checks whether to show the switch-user dialog on every call.
        /// </summary>
        internal void TrackedDeviceLockOrStartDelay(string lockReason, string delayLabel, bool includeDelayMessage = false)
        {
            if (this.CurrentSettings.LockDelay == 0)
            {
                this.SecurityManager.PerformLock(this.CurrentSettings.ProximityLockMethod, false, lockReason);
                return;
            }

            if (includeDelayMessage && this.CurrentUser?.Decision == DecisionType.Lock)
            {
                this.CurrentUser.Message = "Waiting on Lock Delay Timeout";
            }

            this.StartLockDelay(delayLabel);
            TryLaunchSwitchUserDialog();
        }

        /// <summary>
        /// Shown only in kiosk mode with user switching allowed and a current user whose device
        /// type is in BLE_DEVICE_TYPES.
        /// </summary>
        internal void TryLaunchSwitchUserDialog()
        {
            if (this.CurrentSettings.AllowUserSwitching &&
                this.SettingsManager.IsKiosk &&
                (this.CurrentUser != null) &&
                this.BLE_DEVICE_TYPES.Contains(this.CurrentUser.DeviceType))
            {
                LogHelper.Info("Launching switch user dialog");
                GateKeeperApps.LaunchSwitchUserDialog(uint.MaxValue);
            }
        }

        /// <summary>
        /// Uses this scan's own decision rather than the merged one, so a single adapter's Unlock
        /// or NoChange cancels a pending lock delay.
        /// </summary>
        internal void TrackedDeviceEvaulateClearDelayLockTimer(DecisionType decision)
        {
            // Unlock or NoChange, so stop the delay lock timer
            if (decision == DecisionType.Unlock || decision == DecisionType.NoChange)
            {
                this.ClearLockDelayTimer();
                this.isLockDelayMessage = false;
            }
        }

        /// <summary>
        /// Merges readings from every adapter: the highest unlock probability, the decision with
        /// the larger underlying enum value, the lowest inverted motion probability, and a
        /// MotionDecision derived from that minimum. Entries older than 2 seconds are first
        /// overwritten with the user's current values, so an adapter that stopped reporting stops
        /// pulling the result. Battery, signal, time and version come from the scan being
        /// processed.
        /// </summary>
        internal void TrackedDeviceUpdateCurrentUserProbabilities(GKScanData scan, DecisionType decision, double probability, double motionProbability)
        {
            Manager.Instance.UpdateCurrentUser(user =>
            {
                user.UnlockProbability = probability;
                user.MotionProbability = motionProbability;
                user.Decision = decision;

                // Refresh stale entries and apply all active adapter readings to the user
                foreach (var key in this.CurrentUserScanData.Keys.ToArray())
                {
                    if ((DateTime.Now - this.CurrentUserScanData[key].Time).TotalMilliseconds > 2000)
                    {
                        // If this scan data has expired, update the data before applying it to the user
                        this.CurrentUserScanData[key] = new CurrentUserScanDataObject(user.Decision, user.MotionDecision, user.UnlockProbability, user.MotionProbability, DateTime.Now);
                    }

                    // For example, adapters reporting 0.4 and 0.8 leave UnlockProbability at 0.8.
                    user.UnlockProbability = Math.Max(this.CurrentUserScanData[key].RSSIProbability, user.UnlockProbability);
                    user.Decision = (int)this.CurrentUserScanData[key].RSSI > (int)user.Decision ? this.CurrentUserScanData[key].RSSI : user.Decision;
                    user.MotionProbability = Math.Min(this.CurrentUserScanData[key].MotionProbability, user.MotionProbability);
                    user.MotionDecision = user.MotionProbability > this.MOTION_THRESH ? MotionType.Motion : MotionType.NoMotion;
                }

                // Apply last-scan metadata (battery / RSSI / version)
                user.Battery = scan.Battery;
                user.Signal = scan.RSSI;
                user.LastSeenTime = scan.Time;
                user.FirmwareVersion = scan.FirmwareVersion;
            });
        }

        /// <summary>
        /// Restarts the one-shot countdown on every tracked scan, reading DeviceVisibilityTimeout
        /// each time; if scans stop for that long, DeviceVisibilityTimer_Elapsed runs. The setting
        /// is cast to int before multiplying, so 15.7 gives 15000 ms.
        /// </summary>
        internal void TrackedDeviceUpdateResetDeviceVisibilityTimer()
        {
            lock (_deviceVisibilityTimerLock)
            {
                if (this.DeviceVisibilityTimer == null)
                {
                    this.DeviceVisibilityTimer = new System.Timers.Timer()
                    { AutoReset = false, Interval = (int)this.CurrentSettings.DeviceVisibilityTimeout * 1000, Enabled = true };
                    this.DeviceVisibilityTimer.Elapsed += this.DeviceVisibilityTimer_Elapsed;
                    this.DeviceVisibilityTimer.Start();
                }
                else
                {
                    this.DeviceVisibilityTimer.Stop();
                    this.DeviceVisibilityTimer.Interval = (int)this.CurrentSettings.DeviceVisibilityTimeout * 1000;
                    this.DeviceVisibilityTimer.Enabled = true;
                    this.DeviceVisibilityTimer.Start();
                }
            }
        }

        /// <summary>
        /// Recreates the timer after ClearQuickUnlockTimer has disposed it; Start on a running
        /// timer leaves it running.
        /// </summary>
        internal void StartQuickUnlockTimer(bool isBleEnabled)
        {
            if (!isBleEnabled)
            {
                LogHelper.Info("BLE is disabled, not starting QuickUnlockTimer.");
                return;
            }

            if (this.QuickUnlockTimer == null)
            {
                this.QuickUnlockTimer = new System.Timers.Timer(5 * 1000) { AutoReset = true };
                this.QuickUnlockTimer.Elapsed += this.QuickUnlockTimer_Elapsed;
            }

            this.QuickUnlockTimer.Start();
        }

        /// <summary>
        /// Unsubscribes, disposes and nulls the timer so StartQuickUnlockTimer builds a new one.
        /// </summary>
        internal void ClearQuickUnlockTimer()
        {
            if (this.QuickUnlockTimer != null)
            {
                this.QuickUnlockTimer.Stop();
                this.QuickUnlockTimer.Elapsed -= this.QuickUnlockTimer_Elapsed;
                this.QuickUnlockTimer.Dispose();
                this.QuickUnlockTimer = null;
            }
        }

        internal void ClearQuickUnlockDevice()
        {
            this.QuickUnlockDevice = null;
            LogHelper.Info("QuickUnlockDevice cleared");
        }

        /// <summary>Sets a quick unlock device using the connected user</summary>
        /// <param name="button">a value indicating whether the lock was triggered by the button</param>
        internal void SetQuickUnlockDevice(bool button)
        {
            // Remembers the current user's key for quick unlock only for non-button locks of BLE
            // key types when the active login method is Badge. In every other case any earlier
            // quick-unlock device is cleared.
            var connectedUser = this.CurrentUser;
            if (!button && (connectedUser != null && this.BLE_DEVICE_TYPES.Contains(connectedUser.DeviceType)) && this.SettingsManager.ActiveLoginMethod == LoginMethod.Badge)
            {
                this.QuickUnlockDevice = new QuickUnlockObject
                {
                    DeviceIdentifier = connectedUser.DeviceIdentifier,
                    LastLockTime = DateTime.Now,
                };

                LogHelper.Info($"Set QuickUnlockDevice: {this.QuickUnlockDevice.DeviceIdentifier.MaskSecret()}, QuickUnlockTime: {this.QuickUnlockDevice.LastLockTime}");
            }
            else
            {
                this.ClearQuickUnlockDevice();
            }
        }

        /// <summary>Handles the event of the quick unlock timeout</summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the elapsed event arguments</param>
        internal void QuickUnlockTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Expired means strictly more than QuickReturnTimeout seconds since the lock.
            var quickUnlockDevice = this.QuickUnlockDevice;
            if (this.CurrentSettings != null && quickUnlockDevice != null)
            {
                if ((DateTime.Now - quickUnlockDevice.LastLockTime).TotalSeconds > this.CurrentSettings.QuickReturnTimeout)
                {
                    LogHelper.Info("Quick Unlock expired for device " + quickUnlockDevice.DeviceIdentifier.MaskSecret());
                    this.ClearQuickUnlockDevice();
                }
            }
        }

        /// <summary>
        /// Null counts as expired. An expired device is also cleared, so this check changes
        /// QuickUnlockDevice as a side effect.
        /// </summary>
        internal bool HasQuickUnlockDeviceExpired(QuickUnlockObject quickUnlockDevice)
        {
            if (quickUnlockDevice == null)
            {
                return true;
            }

            var totalSeconds = (DateTime.Now - quickUnlockDevice.LastLockTime).TotalSeconds;
            if (totalSeconds > this.CurrentSettings.QuickReturnTimeout)
            {
                LogHelper.Info($"Quick unlock timeout exceeded: {totalSeconds} seconds");
                this.ClearQuickUnlockDevice();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the stored device when it has not expired and any active adapter, for any device
        /// type, gives an unlock probability above UnlockSensitivity for its ID; otherwise returns
        /// null.
        /// </summary>
        internal QuickUnlockObject TryDetectQuickUnlockDevice()
        {
            // Return the quick unlock device decision if there is one
            var quickUnlockDevice = this.QuickUnlockDevice;
            if (quickUnlockDevice == null)
            {
                return null;
            }

            if (HasQuickUnlockDeviceExpired(quickUnlockDevice))
            {
                return null;
            }

            var activeAdapters = FindAllActiveAdapters();

            foreach (var adapter in activeAdapters)
            {
                // If the quick unlock device is active then allow the unlock
                foreach (var deviceType in (GateKeeper.Common.DeviceType[])Enum.GetValues(typeof(GateKeeper.Common.DeviceType)))
                {
                    var p = this.AIManager.GetUnlockProbability(adapter, deviceType, quickUnlockDevice.DeviceIdentifier);
                    if (p.HasValue && p > this.CurrentSettings.UnlockSensitivity)
                    {
                        return quickUnlockDevice;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Does nothing while a delay timer exists, so repeated lock decisions never restart or
        /// lengthen a running delay.
        /// </summary>
        internal void StartLockDelay(string reason)
        {
            if (this.LockDelayTimer == null)
            {
                this.InitiateLockDelayTimer(false, reason, this.CurrentSettings.LockDelay);
                this.isLockDelayMessage = true;
            }
        }

        /// <summary>Initiates the lock delay timer</summary>
        /// <param name="reason">the reason</param>
        /// <param name="button">the boolean value indicating whether a button is pressed</param>
        /// <param name="delay">the delay value</param>
        internal void InitiateLockDelayTimer(bool button, string reason, double delay)
        {
            // The delay is counted from 30 seconds after ConnectTime: connected 12 s ago with
            // LockDelay 10 gives 10 + 18 = 28 s. A current user is required. The timer fires once,
            // with period Infinite, carrying a PerformLockObject with the button flag and reason.
            var minimum_lock_time = 30.0;

            var connectTime = this.CurrentUser.ConnectTime;
            var timeSinceConnect = (DateTime.Now - CurrentUser.ConnectTime).TotalSeconds;

            // Ensure GK stays unlocked for at least 30 seconds when first unlocked
            if (timeSinceConnect < minimum_lock_time)
            {
                delay += minimum_lock_time - timeSinceConnect;
            }

            var p = new PerformLockObject
            {
                Button = button,
                Reason = reason,
            };

            if (this.LockDelayTimer == null)
            {
                this.NotificationsManager.DepositWarningMessage($"GateKeeper will lock in {delay} seconds. Move your token closer to prevent locking.");
                this.LockDelayTimer = new System.Threading.Timer(this.LockDelayTimeoutHandler, p, (int)(delay * 1000), Timeout.Infinite);
                LogHelper.Info($"Proximity: Delay lock timer started: {delay}");
            }
        }

        /// <summary>Handles the event of the lock delay timeout</summary>
        /// <param name="obj">the sender object</param>
        internal void LockDelayTimeoutHandler(object obj)
        {
            // Re-checks the user, lock method and pause state when the timer fires, so a pause or
            // disconnect during the delay prevents the lock. The timer is cleared afterwards so
            // StartLockDelay can start a new one.
            var p = obj as PerformLockObject;
            if (this.CurrentUser != null && this.CurrentSettings.ProximityLockMethod != LockMethod.None && !this.PauseLocking)
            {
                this.SecurityManager.PerformLock(this.CurrentSettings.ProximityLockMethod, p.Button, p.Reason);
            }

            this.isLockDelayMessage = false;
            this.ClearLockDelayTimer();
            LogHelper.Info("LockDelayTimeoutHandler: Delay lock timer stopped");
        }

        /// <summary>Clears the lock delay timer</summary>
        internal void ClearLockDelayTimer()
        {
            // Disposing a System.Threading.Timer stops further callbacks; nulling it lets
            // StartLockDelay create the next one.
            if (this.LockDelayTimer != null)
            {
                this.LockDelayTimer.Dispose();
                this.LockDelayTimer = null;
            }
        }

        /// <summary>Clears the device visibility timer</summary>
        internal void ClearDeviceVisibilityTimer()
        {
            // Disables and unsubscribes before disposing. Nulling the field makes the next tracked
            // scan create a fresh timer.
            lock (_deviceVisibilityTimerLock)
            {
                if (this.DeviceVisibilityTimer != null)
                {
                    this.DeviceVisibilityTimer.Enabled = false;
                    this.DeviceVisibilityTimer.Elapsed -= this.DeviceVisibilityTimer_Elapsed;
                    this.DeviceVisibilityTimer.Stop();
                    this.DeviceVisibilityTimer.Dispose();
                    this.DeviceVisibilityTimer = null;
                }
            }
        }

        /// <summary>Handles the event of the device visibility timeout</summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the elapsed event arguments</param>
        /// <remarks>This will lock the workstation or do whatever primary locking technique was selected during setup</remarks>
        internal void DeviceVisibilityTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs when no tracked scan reset the timer within DeviceVisibilityTimeout, and clears
            // the timer first. With LockDelay 0 it locks at once unless proximity locking is off
            // or paused. Otherwise it starts the lock delay once and may show the switch-user
            // dialog. The next tracked scan recreates the timer, and an Unlock or NoChange
            // decision then cancels the delay.
            LogHelper.Info($"DeviceVisibilityTimer_Elapsed: {e.SignalTime}");
            this.ClearDeviceVisibilityTimer();
            if (this.CurrentUser is ConnectedUser cu)
            {
                if (this.CurrentSettings.LockDelay == 0)
                {
                    if (this.CurrentSettings.ProximityLockMethod != LockMethod.None && !this.PauseLocking)
                    {
                        this.SecurityManager.PerformLock(this.CurrentSettings.ProximityLockMethod, false, "Token Out of Range");
                    }

                    this.isLockDelayMessage = false;
                }
                else
                {
                    if (this.LockDelayTimer == null)
                    {
                        this.CurrentUser.Message = "Waiting on Lock Delay timeout";
                        this.InitiateLockDelayTimer(false, "Timeout", this.CurrentSettings.LockDelay);
                    }

                    if (CurrentSettings.AllowUserSwitching && this.SettingsManager.IsKiosk && this.BLE_DEVICE_TYPES.Contains(this.CurrentUser.DeviceType))
                    {
                        LogHelper.Info("Launching switch user dialog");
                        GateKeeperApps.LaunchSwitchUserDialog(uint.MaxValue);
                    }
                }
            }
        }

        /// <summary>
        /// Each timer is cleared in its own try block so a failure in one does not leave the others
        /// running.
        /// </summary>
        internal void DisposeAllTimers()
        {
            try
            {
                ClearQuickUnlockTimer();
            }
            catch (Exception e)
            {
                LogHelper.Warn("DisposeAllTimers QuickUnlockTimer: "  + e.Message);
            }

            try
            {
                ClearDeviceVisibilityTimer();
            }
            catch (Exception e)
            {
                LogHelper.Warn("DisposeAllTimers DeviceVisibilityTimer: " + e.Message);
            }

            try
            {
                ClearLockDelayTimer();
            }
            catch (Exception e)
            {
                LogHelper.Warn("DisposeAllTimers LockDelayTimer: "  + e.Message);
            }
        }

        /// <summary>
        /// Removes the key's cross-adapter decision and its AIManager RSSI samples. Per-adapter
        /// history and touching entries are left as they are.
        /// </summary>
        internal void ClearScans(string deviceId)
        {
            try
            {
                this.KeyAllDecisions.TryRemove(deviceId, out var _);
                this.AIManager.ClearRSSISamples(deviceId);
            }
            catch (Exception)
            {
                LogHelper.Info("Unable to clear scans on disconnect");
            }
        }

        /// <summary>
        /// Resets the counter, stops both lock-related timers so no pending lock fires for the
        /// departed key, stops tracking, then drops the key's scan data. ClearTrackedDevice needs a
        /// controller.
        /// </summary>
        public void CleanupOnDisconnect(string deviceId)
        {
            ClearScanCounter();
            ClearDeviceVisibilityTimer();
            ClearLockDelayTimer();
            ClearTrackedDevice();
            ClearScans(deviceId);
        }

        /// <summary>
        /// Tracks the new key for the listed device types and untracks it otherwise, then resets
        /// motion history both here and in AIManager. For non-Badge logins it opens a PIN-required
        /// window; for example, a PINRequiredTimeout of 300 sets the end 5 minutes ahead unless an
        /// unexpired window exists. When nothing is tracked, the visibility timer is stopped.
        /// </summary>
        internal void PostConnectNewUserDeviceSetup(GKDevice device)
        {
            if (device.Type == GateKeeper.Common.DeviceType.GateKeeper || device.Type == GateKeeper.Common.DeviceType.CliqUEBurn || device.Type == GateKeeper.Common.DeviceType.CliqUE || device.Type == GateKeeper.Common.DeviceType.ECO || device.Type == GateKeeper.Common.DeviceType.BluetoothToken)
            {
                this.BLE.TrackedDevice = device.DeviceID;
            }
            else
            {
                ClearTrackedDevice();
            }

            // Clear the previous motion history
            while (this.MotionDecisionHistory.TryDequeue(out _)) ;
            this.AIManager.ClearMotionSamples();

            if (this.SettingsManager.ActiveLoginMethod != LoginMethod.Badge)
            {
                if (!this.PINRequiredTimeouts.TryGetValue(device.DeviceID, out var pinTimeout) || pinTimeout < DateTime.Now)
                {
                    this.PINRequiredTimeouts[device.DeviceID] = DateTime.Now + TimeSpan.FromSeconds(this.CurrentSettings.PINRequiredTimeout);
                }
            }

            if (this.BLE.TrackedDevice == null)
            {
                // Clear the timer if we're not connected to GK
                ClearDeviceVisibilityTimer();
            }
        }

        /// <summary>
        /// Requires a current user and, in enterprise mode, a connected hub. Key bytes from the
        /// controller are set on the stored device. True is returned only after the enterprise
        /// server accepts the device, after which the local record is saved and the user is marked
        /// Secured. Every other outcome, exceptions included, is logged and returns false.
        /// </summary>
        internal bool SecureKeyExchange()
        {
            try
            {
                var currentUser = this.CurrentUser;
                if (currentUser == null)
                {
                    return false;
                }

                if (this.CurrentSettings.IsEnterprise && this.Server.HubInfo.Status != ServerStatus.Connected)
                {
                    return false;
                }

                LogHelper.Info("Attempting secure key exchange...");

                var userID = currentUser.UserID;
                var deviceID = currentUser.DeviceIdentifier;

                var keyBytes = this.BLE.SecureKeyExchange(deviceID);
                if (keyBytes != null)
                {
                    var device = AsyncHelper.RunSync(() => this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == currentUser.DeviceIdentifier));
                    if (device != null)
                    {
                        device.SecureKey = keyBytes;
                        if (this.CurrentSettings.IsEnterprise && AsyncHelper.RunSync(() => this.Server.PutDevice(userID, device)))
                        {
                            _ = AsyncHelper.RunSync(() => this.DBAccessSecure.UpdateDeviceAsync(device));
                            this.NotificationsManager.DepositInfoMessage(this.ResourceManager.GetString(MessageCodes.SecuredAccessToServer.ToString(), this.CurrentCultureInfo));
                            currentUser.Secured = true;
                            LogHelper.Info("Secure key exchange succeeded");
                            return true;
                        }
                    }
                }

                LogHelper.Warn("Secure key exchange failed");
                return false;
            }
            catch (Exception)
            {
                LogHelper.Warn("Secure key exchange failed");
                return false;
            }
        }

        /// <summary>
        /// Returns the exchanged key in a Result without touching the database or the user. A null
        /// key and an exception give different error messages, and the exception message is logged.
        /// </summary>
        internal Result<byte[]> SecureKeyExchange(string deviceId)
        {
            try
            {
                var keyBytes = this.BLE.SecureKeyExchange(deviceId);
                if (keyBytes == null)
                {
                    return new Result<byte[]>
                    {
                        ErrorMessage = "Secure key exchange failed",
                        Succeeded = false,
                        Data = null
                    };
                }

                return new Result<byte[]>
                {
                    Succeeded = true,
                    Data = keyBytes
                };
            }
            catch (Exception e)
            {
                LogHelper.Error("Error during secure key exchange via CP::" + e.Message);
            }

            return new Result<byte[]>
            {
                ErrorMessage = "Error during secure key exchange",
                Succeeded = false,
            };
        }

        /// <summary>
        /// Flashes GateKeeper keys whose firmware is above 147 and below TARGET_FIRMWARE_VERSION
        /// when updates are allowed. The stored secure key is cleared first; in enterprise mode
        /// this includes the hub, and a disconnected hub or any reset failure stops before
        /// flashing. Up to 10 flash attempts then run with PauseLocking set, so no proximity lock
        /// fires mid-update. The finally block clears UpdatingFirmware and PauseLocking on every
        /// exit.
        /// </summary>
        internal bool UpdateFirmware()
        {
            var currentUser = this.CurrentUser;
            // Only GateKeeper keys with firmware from 148 up to 152 are updated; the secure key is
            // reset below only when the update is due.
            bool updateDue = this.CurrentSettings.AllowFirmwareUpdate && currentUser != null && currentUser.DeviceType == GateKeeper.Common.DeviceType.GateKeeper && currentUser.FirmwareVersion > 147 && currentUser.FirmwareVersion < TARGET_FIRMWARE_VERSION;
            if (!updateDue)
            {
                return false;
            }

            try
            {
                bool success = false;

                if (this.CurrentSettings.IsEnterprise)
                {
                    if (this.Server.HubInfo.Status != ServerStatus.Connected)
                    {
                        this.NotificationsManager.DepositWarningMessage("Failed to update firmware, must be connected to HUB");
                        return false;
                    }

                    try
                    {
                        var device = AsyncHelper.RunSync(() => this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == currentUser.DeviceIdentifier));
                        if (device != null)
                        {
                            device.SecureKey = null;
                            _ = AsyncHelper.RunSync(() => this.DBAccessSecure.UpdateDeviceAsync(device));
                            LogHelper.Info("Secure key reset");
                            if (!AsyncHelper.RunSync(() => this.Server.PutDevice(currentUser.UserID, device)))
                            {
                                // Throwing here routes the failure to the catch below, which warns
                                // the user and returns false before any flash attempt.
                                throw new Exception("PutDevice returned false");
                            }
                        }
                        else
                        {
                            throw new Exception("null device");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "Failed to reset secure key");
                        this.NotificationsManager.DepositWarningMessage("Failed to update firmware, could not reset secure key");
                        return false;
                    }
                }
                else
                {
                    var device = AsyncHelper.RunSync(() => this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == currentUser.DeviceIdentifier));
                    device.SecureKey = null;
                    _ = AsyncHelper.RunSync(() => this.DBAccessSecure.UpdateDeviceAsync(device));
                    LogHelper.Info("Secure key reset");
                }

                // Up to 10 attempts are made, with proximity locking paused during the flash.
                if (updateDue)
                {
                    LogHelper.Info("Updating firmware...");
                    this.NotificationsManager.DepositInfoMessage("Updating device firmware...");
                    this.PauseLocking = true;
                    currentUser.UpdatingFirmware = true;
                    // Stops at the first successful attempt; after 10 failures success stays
                    // false.
                    for (var i = 0; i < 10; i++)
                    {
                        success = this.BLE.UpdateFirmware(currentUser.DeviceIdentifier);
                        if (success)
                        {
                            break;
                        }
                    }

                    if (success)
                    {
                        LogHelper.Info("Firmware updated");
                        this.NotificationsManager.DepositInfoMessage(this.ResourceManager.GetString(MessageCodes.FirmwareUpdateSuccessful.ToString(), this.CurrentCultureInfo));
                        // The new version is set on the user and then saved to the stored device,
                        // so the motion rule applies from the next tracked scan.
                        currentUser.FirmwareVersion = TARGET_FIRMWARE_VERSION;

                        var device = AsyncHelper.RunSync(() => this.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == currentUser.DeviceIdentifier));
                        if (device != null)
                        {
                            device.FirmwareVersion = currentUser.FirmwareVersion;
                            _ = AsyncHelper.RunSync(() => this.DBAccessSecure.UpdateDeviceAsync(device));
                        }
                    }
                    else
                    {
                        LogHelper.Warn("Failed to update firmware");
                        this.NotificationsManager.DepositWarningMessage(this.ResourceManager.GetString(MessageCodes.FirmwareUpdateFailed.ToString(), this.CurrentCultureInfo));
                    }

                    currentUser.UpdatingFirmware = false;
                    this.PauseLocking = false;
                }

                return success;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Error during firmware update");
                return false;
            }
            finally
            {
                if (currentUser != null)
                {
                    currentUser.UpdatingFirmware = false;
                }

                this.PauseLocking = false;
            }
        }


        /// <summary>
        /// One Random per thread, since Random is not thread-safe. The seed combines the tick count
        /// times 397 with the thread ID by XOR, because multiplication binds tighter, so threads
        /// started in the same tick get different seeds.
        /// </summary>
        private static readonly ThreadLocal<Random> _rng = new ThreadLocal<Random>(() => new Random(Environment.TickCount * 397 ^ Thread.CurrentThread.ManagedThreadId));
    }
}
