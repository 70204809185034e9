/*
 * Tracks the most recently scanned NFC smartcard and turns scans into actions. The NFC
 * controller's card callback runs ProcessCard, which drops rapid duplicate scans and resolves the
 * card ID against stored smartcards through HandleCardUUIDUpdateAsync. It then publishes the scan
 * and either locks, when the card belongs to the connected user, or keeps the device in
 * LastNFCDevice. A one-shot timer resets LastNFCDevice to an empty device 60 seconds after the
 * last scan. InitializeNFCController must run before scans are handled; StopNFCController tears
 * down the timer and controller.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using GateKeeper.NFC;
using System;
using System.Linq.Expressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace GateKeeper.Core
{
    public class NFCManager
    {
        /// <summary>
        /// Serializes card callbacks so the debounce fields and LastNFCDevice are updated by one
        /// scan at a time.
        /// </summary>
        private readonly object _processCardLock = new object();
        private readonly IAppContext _context;

        /// <summary>
        /// Together with _lastCardScanTime, suppresses a repeat of the same card within 5 seconds.
        /// </summary>
        private string _lastCardId;
        private DateTime _lastCardScanTime;
        /// <summary>
        /// Maps a device ID to the local time until which a PIN stays required for it.
        /// </summary>
        internal ConcurrentDictionary<string, DateTime> PINRequiredTimeouts;
        /// <summary>
        /// Milliseconds, so a scanned card is kept for 60 seconds.
        /// </summary>
        private readonly int NFC_DISCARD_TIME = 60000;
        /// <summary>
        /// Volatile because the scan path writes it and the timer thread resets it.
        /// </summary>
        private volatile NFCDevice _lastNFCDevice;
        private System.Timers.Timer nfcDiscardTimer;
        internal NFCController NFC { get; private set; }

        internal NFCDevice LastNFCDevice
        {
            get { return _lastNFCDevice; }
            set { _lastNFCDevice = value; }
        }

        private GKSettings CurrentSettings => _context.CurrentSettings;
        private ConnectedUser CurrentUser => _context.CurrentUser;
        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;
        private SecurityManager SecurityManager => _context.SecurityManager;
        private HubAccess.ServerSync Server => _context.Server;
        private SettingsManager SettingsManager => _context.SettingsManager;
        private NPServer.EventPublisher EventPublisher => _context.EventPublisher;

        public NFCManager(IAppContext context)
        {
            _context = context;
            PINRequiredTimeouts = new ConcurrentDictionary<string, DateTime>();
            // Starts with an empty device rather than null; afterwards every assignment is also
            // non-null.
            ClearLastNFCDevice();
        }

        internal async Task InitializeNFCController()
        {
            NFC = new NFCController
            {
                CardStateChanged = (s, e) => ProcessCard(s, e),
                ReaderStateChanged = (s, e) => ProcessReaderState(s, e)
            };

            // Starts reading about 200 ms later; the timer is only created after that, so scans
            // before then run with no discard timer.
            await Task.Delay(200).ContinueWith(_ => NFC?.Start());

            // AutoReset false makes it one-shot; each scan restarts it with Stop then Start.
            nfcDiscardTimer = new System.Timers.Timer(NFC_DISCARD_TIME)
            {
                AutoReset = false
            };
            nfcDiscardTimer.Elapsed += NfcDiscardTimer_Elapsed;
        }

        internal void StopNFCController()
        {
            // Clears the field before stopping, so a concurrent ProcessCard that reads null skips
            // its timer calls.
            var tmp = nfcDiscardTimer;
            nfcDiscardTimer = null;
            tmp?.Stop();
            tmp?.Dispose();
            NFC?.Stop("NFCManager");
            NFC = null;
        }

        private void ProcessCard(object sender, string cardId)
        {
            bool lockTaken = false;
            try
            {
                // Waits at most 5 seconds; if another scan still holds the lock, this scan is
                // logged and dropped.
                lockTaken = Monitor.TryEnter(_processCardLock, TimeSpan.FromSeconds(5));
                if (lockTaken)
                {
                    // Local copy, because StopNFCController can set the field to null during the
                    // scan.
                    var tmpNFCDiscardTimer = nfcDiscardTimer;

                    if (string.IsNullOrEmpty(cardId))
                    {
                        LogHelper.Error("Unable to get card Id");
                        // Restarting the timer gives the device already held another 60 seconds
                        // instead of clearing it.
                        tmpNFCDiscardTimer?.Stop();
                        tmpNFCDiscardTimer?.Start();
                        return;
                    }

                    // For example, the same card read at 0 s and again at 3 s is ignored, while a
                    // read at 6 s is processed.
                    if (cardId == _lastCardId && (DateTime.UtcNow - _lastCardScanTime) < TimeSpan.FromSeconds(5))
                        return;

                    _lastCardId = cardId;
                    _lastCardScanTime = DateTime.UtcNow;

                    // Blocks the reader callback until database and server calls finish.
                    LastNFCDevice = AsyncHelper.RunSync(() => HandleCardUUIDUpdateAsync(cardId));

                    var nfcDevice = LastNFCDevice;
                    LogHelper.Info("CardScanned: " + nfcDevice.DeviceID);
                    // Not awaited; publishing runs alongside the rest of the scan.
                    EventPublisher.CardScannedAsync(Result<NFCDevice>.Success(nfcDevice));

                    var currUser = CurrentUser;
                    // Scanning the card bound to the connected user acts as a lock, unless no lock
                    // method is configured.
                    if (currUser != null &&
                        currUser.DeviceIdentifier == nfcDevice.DeviceID &&
                        CurrentSettings.ButtonLockMethod != LockMethod.None)
                    {
                        LogHelper.Info($"Locking via smartcard");
                        tmpNFCDiscardTimer?.Stop();
                        ClearLastNFCDevice();
                        SecurityManager.PerformLock(CurrentSettings.ButtonLockMethod, true, "Smartcard Lock");
                        return;
                    }

                    // Any other card is held as LastNFCDevice until the timer fires.
                    tmpNFCDiscardTimer?.Stop();
                    tmpNFCDiscardTimer?.Start();
                }
                else
                {
                    LogHelper.Warn($"ProcessCard is already running; card scan ignored.");
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_processCardLock);
            }
        }

        private void ProcessReaderState(object sender, Tuple<string, ReaderState> reader)
        {
            var name = reader.Item1;
            var state = reader.Item2;
            LogHelper.Info($"CardReaderState: {name}: {state}");
        }

        /// <summary>
        /// Handles assignment of 16-byte UUID for smartcards.
        /// If a 16-byte version already exists, return it.
        /// If a 4-byte version exists, upgrade it to 16-byte once the server accepts the update.
        /// </summary>
        private async Task<NFCDevice> HandleCardUUIDUpdateAsync(string cardId)
        {
            try
            {
                // The caller receives a new device holding only the ID and scan time, not the
                // stored record.
                var resultDevice = new NFCDevice
                {
                    DeviceID = cardId,
                    LastScanned = DateTime.Now
                };

                // Step 1: If 16-byte device exists, return it
                if (await DBAccessSecure.AnyDeviceAsync(x => x.DeviceID == cardId && x.Type == DeviceType.SmartCard))
                {
                    LogHelper.Info("DeviceExists::true");
                    return resultDevice;
                }

                LogHelper.Info("DeviceExists::false");

                // Step 2: Check if 4-byte UUID exists
                var fourByteUUID = string.Join(":", cardId.Split(':').Take(4));
                // Keeps the first four colon-separated parts, so "AA:BB:CC:DD:EE:FF" becomes
                // "AA:BB:CC:DD". An ID with four or fewer parts stays unchanged.
                var existingDevice = await DBAccessSecure.GetDeviceAsync(x => x.DeviceID == fourByteUUID && x.Type == DeviceType.SmartCard, false);

                if (existingDevice == null)
                {
                    LogHelper.Info("4-ByteDeviceExists::false");
                    return resultDevice;
                }

                // Step 3: Upgrade 4-byte UUID to 16-byte
                LogHelper.Info("4-ByteDeviceExists::true");
                // These edits stay in memory; they are saved locally only after the server accepts
                // them.
                existingDevice.DeviceID = cardId;
                existingDevice.SerialNumber = "SC-" + cardId.Replace(":", "");

                // Outside enterprise mode, or when the server refuses, the record keeps its short
                // ID and the short ID is returned, so the card still matches.
                if (CurrentSettings.IsEnterprise)
                {
                    var updateSuccess = await Server.UpdateSmartCard(existingDevice.UserID, existingDevice, true);
                    if (updateSuccess)
                    {
                        await DBAccessSecure.UpdateDeviceAsync(existingDevice);
                        LogHelper.Info("Updated DeviceID to " + cardId);
                        return resultDevice;
                    }
                    else
                    {
                        LogHelper.Warn("Server update failed. Returning 4-byte UUID.");
                    }
                }

                // Fallback: return 4-byte UUID
                return new NFCDevice
                {
                    DeviceID = fourByteUUID,
                    LastScanned = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Error while handling card UUID update for " + cardId);
                // On any failure the scanned ID is returned as it is.
                return new NFCDevice
                {
                    DeviceID = cardId,
                    LastScanned = DateTime.Now
                };
            }
        }

        private void NfcDiscardTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            LogHelper.Info("Discarding NFC Card");
            // Replaces the device with an empty one, so later readers see no current card.
            ClearLastNFCDevice();
        }

        internal void ClearLastNFCDevice()
        {
            LastNFCDevice = new NFCDevice();
        }

        internal void PostConnectNewUserDeviceSetup(GKDevice device)
        {
            if (device == null || string.IsNullOrEmpty(device.DeviceID))
            {
                LogHelper.Warn("PostConnectNewUserDeviceSetup called with null or empty device.");
                return;
            }

            if (SettingsManager.ActiveLoginMethod != LoginMethod.NFC)
            {
                // For example, with PINRequiredTimeout 300 and no entry or an expired one, the
                // deadline becomes now plus 300 seconds; an unexpired deadline is left unchanged.
                if (!PINRequiredTimeouts.TryGetValue(device.DeviceID, out DateTime lastUsed) || lastUsed < DateTime.Now)
                    PINRequiredTimeouts[device.DeviceID] = DateTime.Now + TimeSpan.FromSeconds(CurrentSettings.PINRequiredTimeout);
            }
        }
    }
}
