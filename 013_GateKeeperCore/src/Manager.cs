using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.Core.Communication;
using GateKeeper.Core.Communication.Controllers;
using GateKeeper.Core.HubAccess;
using GateKeeper.Core.LsaLogon;
using GateKeeper.Core.NPServer;
using GateKeeper.Core.Remote;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using GateKeeper.Registry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace GateKeeper.Core
{
    /// <summary>
    /// The service's application context: it opens the store, loads the settings, creates every
    /// manager and the pipe routes, and starts and stops the servers for the host.
    /// </summary>
    public class Manager : IAppContext
    {
        /// <summary>
        /// The only instance, created with the type; the constructor is private.
        /// </summary>
        public static Manager Instance { get; } = new Manager();

        /// <summary>
        /// Guards _currentUser in IntializeCurrentUser, UpdateCurrentUser and ResetCurrentUser.
        /// </summary>
        private readonly object _userLock = new object();
        private ConnectedUser _currentUser;
        private NamedPipeServer _pipeServer;
        private RemoteServer _remoteServer;
        private WebServer.HTTPServer _webServer;

        private Manager()
        {
        }

        public GKSettings CurrentSettings { get; private set; }
        public GKPinSettings CurrentPinSettings { get; private set; }
        public GKStats CurrentStats { get; private set; }
        /// <summary>
        /// Counts as active until the host reports otherwise.
        /// </summary>
        public bool UserActive { get; private set; } = true;
        public ConnectedUser CurrentUser => _currentUser;

        public UserManager UserManager { get; private set; }
        public UserCredentialsManager UserCredentialsManager { get; private set; }
        public UserDevicesManager UserDevicesManager { get; private set; }
        public NotificationsManager NotificationsManager { get; private set; }
        public SecurityManager SecurityManager { get; private set; }
        public InactivityLockManager InactivityLockManager { get; private set; }
        public FailedLoginManager FailedLoginManager { get; private set; }
        public CredentialProviderManager CredentialProviderManager { get; private set; }
        public DepositEventManager DepositEventManager { get; private set; }
        public ExternalApiManager ExternalApiManager { get; private set; }
        public SettingsManager SettingsManager { get; private set; }
        public DBAccessSecure DBAccessSecure { get; private set; }
        public DBManager DBManager { get; private set; }
        public ServerSync Server { get; private set; }
        public BLEManager BLEManager { get; private set; }
        public AIManager AIManager { get; private set; }
        public NFCManager NFCManager { get; private set; }
        public ResourceManager ResourceManager { get; private set; }
        public ApplicationsManager ApplicationsManager { get; private set; }
        public CultureInfo CurrentCultureInfo { get; private set; }
        public CommunicationRouter Router { get; private set; }
        public BroadcastManager BroadcastManager { get; private set; }
        public EventPublisher EventPublisher { get; private set; }
        public RemoteRequestManager RemoteRequestManager { get; private set; }
        public CachedLogonManager CachedLogonManager { get; private set; }

        /// <summary>
        /// The host's version, as reported to the clients.
        /// </summary>
        public string ClientVersion => (Assembly.GetEntryAssembly() ?? typeof(Manager).Assembly).GetName().Version.ToString();

        /// <summary>
        /// When the Windows session was last locked and unlocked; the host records them.
        /// </summary>
        public DateTime LastLockTime { get; set; } = DateTime.MinValue;
        public DateTime LastUnlockTime { get; set; } = DateTime.MinValue;

        public void Initialize()
        {
            ResourceManager = new ResourceManager("GateKeeper.Core.Messages", typeof(Manager).Assembly);
            CurrentCultureInfo = CultureInfo.CurrentUICulture;

            // The store's password is kept encrypted in the registry; a first start makes one.
            byte[] storedPassword = RegistryAccess.ReadDBPassword();
            string password = storedPassword == null ? null : CryptoService.Decrypt(storedPassword);
            // If nothing is stored or it decrypts to empty, a new password is generated and
            // written back before the store is opened with it.
            if (string.IsNullOrEmpty(password))
            {
                password = CryptoService.GenerateRandomPassword();
                RegistryAccess.WriteDBPassword(CryptoService.Encrypt(password));
            }
            DBAccessSecure = new DBAccessSecure(password);

            // These three are loaded before any manager is constructed, so they are already set
            // when the constructors below run.
            CurrentSettings = AsyncHelper.RunSync(() => DBAccessSecure.SingleAsync<GKSettings>());
            CurrentPinSettings = AsyncHelper.RunSync(() => DBAccessSecure.SingleAsync<GKPinSettings>());
            CurrentStats = AsyncHelper.RunSync(() => DBAccessSecure.SingleAsync<GKStats>());

            // Each manager gets this context while the properties below it are still null. A
            // constructor can only rely on managers assigned above it.
            DBManager = new DBManager(this);
            SettingsManager = new SettingsManager(this);
            NotificationsManager = new NotificationsManager(this);
            DepositEventManager = new DepositEventManager(this);
            ExternalApiManager = new ExternalApiManager(this);
            SecurityManager = new SecurityManager(this);
            InactivityLockManager = new InactivityLockManager(this);
            FailedLoginManager = new FailedLoginManager(this);
            AIManager = new AIManager(this);
            BLEManager = new BLEManager(this);
            NFCManager = new NFCManager(this);
            UserManager = new UserManager(this);
            UserCredentialsManager = new UserCredentialsManager(this);
            UserDevicesManager = new UserDevicesManager(this);
            CredentialProviderManager = new CredentialProviderManager(this);
            ApplicationsManager = new ApplicationsManager(this);
            CachedLogonManager = new CachedLogonManager(this);
            RemoteRequestManager = new RemoteRequestManager(this);
            EventPublisher = new EventPublisher();
            BroadcastManager = new BroadcastManager(this);

            // The address must be an absolute URI, or Uri throws and Initialize stops here. With
            // no port given, the scheme's default is used, for example 443 for https.
            var hub = new Uri(RegistryAccess.GetServerAddress());
            Server = new ServerSync(this, hub.Host, hub.Port);

            // The router exists before the controllers register their routes.
            Router = new CommunicationRouter();
            new AboutController(this).RegisterRoutes();
            new APIController(this).RegisterRoutes();
            new ApplicationsController(this).RegisterRoutes();
            new CredentialProviderController(this).RegisterRoutes();
            new CredentialsController(this).RegisterRoutes();
            new DevicesController(this).RegisterRoutes();
            new FeedbackController(this).RegisterRoutes();
            new RegistrationController(this).RegisterRoutes();
            new SettingsController(this).RegisterRoutes();
            new UserController(this).RegisterRoutes();

            // Runs only after every manager above exists.
            SettingsManager.SetLockAndUnlockRange();
            FailedLoginManager.Initiate();
        }

        /// <summary>
        /// Starts the pipe server, BLE, NFC, hub sync, the remote and HTTP servers, the broadcaster
        /// and the domain reachability checks.
        /// </summary>
        public void Start()
        {
            _pipeServer = new NamedPipeServer(this);
            _pipeServer.Start();

            StartBLE();

            // Start blocks until the NFC controller has been initialized.
            AsyncHelper.RunSync(() => NFCManager.InitializeNFCController());

            Server.Start();

            _remoteServer = new RemoteServer(this);
            _remoteServer.Start();

            _webServer = new WebServer.HTTPServer();
            _webServer.Start();

            BroadcastManager.Start();
            DomainReachabilityUtilties.Initialize();
        }

        /// <summary>
        /// Finds the adapters, loads the AI training data for them and starts the BLE controller;
        /// also run again when the computer resumes.
        /// </summary>
        public void StartBLE()
        {
            // The adapters are found once, and the same list feeds both the AI data and the
            // controller.
            List<IBLEAdapter> adapters = BLEManager.SetupBleAdapters();
            AIManager.LoadAITraingData(adapters);
            AsyncHelper.RunSync(() => BLEManager.IntializeBLEController(adapters));
        }

        public void Stop()
        {
            // Every member is null-checked, so Stop also works when Initialize or Start did not
            // finish.
            BroadcastManager?.Stop();
            _webServer?.Stop();
            _remoteServer?.Stop();
            Server?.Stop();
            NFCManager?.StopNFCController();
            BLEManager?.StopBLE();
            // Timers are disposed after BLE has stopped.
            BLEManager?.DisposeAllTimers();
            _pipeServer?.Stop();
            DomainReachabilityUtilties.Stop();
        }

        /// <summary>
        /// Closes the store; the last step of stopping the service.
        /// </summary>
        public void CloseDatabase()
        {
            DBAccessSecure?.CloseConnection();
        }

        /// <summary>
        /// The state the credential provider shows on the logon screen. An expired licence is
        /// reported, whatever else the settings say.
        /// </summary>
        public CPPingResponse CPPing(bool credUI)
        {
            // Compared with local time. Example: an expiry at 09:00 today, checked at 10:00, hides
            // the tile and puts the date in the message.
            bool expired = CurrentSettings.LicenseExpiration < DateTime.Now;
            return new CPPingResponse
            {
                Quick = BLEManager?.QuickUnlockDevice != null,
                RequirePassword = CurrentSettings.RequirePassword != RequirePassword.Never,
                VerifyCredential = credUI,
                Show = !expired,
                LoginType = SettingsManager.DefaultLogin,
                LicenseMessage = expired ? "License expired on " + CurrentSettings.LicenseExpiration.ToShortDateString() : null
            };
        }

        /// <summary>
        /// Records whether the user is at the keyboard and lets the inactivity lock act on it.
        /// </summary>
        public void SetUserActive(bool active)
        {
            UserActive = active;
            InactivityLockManager.CheckInactivity(active);
        }

        public void SetHideDefaultOSLogin(int hide)
        {
            RegistryAccess.HideWindowsLogin(hide);
        }

        public void ApplyWindowsLoginFilterToRemote(int hide)
        {
            RegistryAccess.ApplyWindowsLoginFilterToRemote(hide);
        }

        internal void IntializeCurrentUser(ConnectedUser user)
        {
            lock (_userLock)
            {
                // Replaces any current user without checking it.
                _currentUser = user;
            }
        }

        /// <summary>
        /// Changes the connected user under the lock; does nothing when no user is connected.
        /// </summary>
        internal void UpdateCurrentUser(Action<ConnectedUser> update)
        {
            lock (_userLock)
            {
                // The update runs while the lock is held, so the other user methods wait until it
                // returns.
                if (_currentUser != null)
                    update(_currentUser);
            }
        }

        internal void ResetCurrentUser()
        {
            lock (_userLock)
            {
                _currentUser = null;
            }
        }

        internal void UploadStatsToServer()
        {
            UserManager.UploadStatsToServer();
        }
    }
}
