using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// The logon and unlock provider: the class Windows creates by this CLSID. It keeps the page
    /// shown (one credential, the current page) and the state the pages share, polls the service's
    /// status and follows it from page to page. The CredUI provider's GKCP (018) is its pattern.
    /// </summary>
    [ComVisible(true)]
    [Guid(Constants.CredentialProviderGUID)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GKCP : ICredentialProvider, IGKCPContext
    {
        private const string SERVICE_NOT_RUNNING_STATUS_TEXT = "GateKeeper Service is not running";

        // Static, as in the CredUI provider: shared by the instances of the process and kept from
        // one prompt to the next; ClearDataOnPageChange resets the credential flow.
        private static GateKeeperServiceState _serviceState;
        /// <summary>
        /// Starts as an empty status, so the first status received is compared and can trigger the
        /// status text.
        /// </summary>
        private static CPClientStatus _clientStatus = new CPClientStatus();
        private static string _lockoutText = "";
        private static string _statusText = "Bluetooth: OFF Card Reader: OFF Hub: OFF";
        private static Bitmap _logo = null;

        /// <summary>
        /// Stays -1 until Initialize reads the session.
        /// </summary>
        private int _sessionId = -1;
        private CredentialPage _credentialPage;
        private ICredentialProviderEvents _credentialProviderEvents;
        private ulong credentialProviderEventsAdviseContext;
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO _usage;
        private LoginPages DefaultLoginPage;

        static GKCP()
        {
            // Reading IsInitialized sets up CPLogHelper's file log before any instance logs.
            _ = CPLogHelper.IsInitialized;
        }

        #region IGKCPContext

        public int SessionId { get => _sessionId; set => _sessionId = value; }
        public Architecture Architecture { get; set; } = Architecture.X64;
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage { get => _usage; set => _usage = value; }
        public GateKeeperServiceState ServiceState { get => _serviceState; set => _serviceState = value; }
        public bool ChangedCredential { get; set; }
        public string VerifyPassword { get; set; }
        public string UpdatedPassword { get; set; }
        public CPFindCredentialsResponseCredential ChosenCredential { get; set; }
        public NetworkCredential WindowsLoginCredential { get; set; }
        public CredSSPCandidate CredSSPCandidate { get; set; }
        public bool IsCredSSPCandidateSet => CredSSPCandidate != null;
        public bool AttemptedQuickUnlock { get; set; }
        public bool IsRemote => System.Windows.Forms.SystemInformation.TerminalServerSession;

        public CPClientStatus ClientStatus
        {
            get => _clientStatus;
            set
            {
                // A null status is ignored and the last one is kept.
                if (value == null)
                    return;
                // Only the counts, the hub and the tries left change the status text.
                bool isTrigger = _clientStatus != null &&
                    (_clientStatus.BLECount != value.BLECount || _clientStatus.SCCount != value.SCCount ||
                     _clientStatus.ServerStatus != value.ServerStatus || _clientStatus.AccessLockCountsLeft != value.AccessLockCountsLeft ||
                     _clientStatus.AccessLockState != value.AccessLockState);
                // Stored before the text update, which reads ClientStatus.
                _clientStatus = value;
                if (isTrigger)
                    UpdateStatusTextOnClientStatusChange();
            }
        }

        public string LockoutText
        {
            get => _lockoutText;
            set
            {
                // Only a real change raises CredentialsChanged, so repeated identical statuses do
                // not make Windows re-query the credential.
                if (_lockoutText != value)
                {
                    _lockoutText = value;
                    _credentialProviderEvents?.CredentialsChanged(credentialProviderEventsAdviseContext);
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    _credentialProviderEvents?.CredentialsChanged(credentialProviderEventsAdviseContext);
                }
            }
        }

        public Bitmap Logo => _logo;

        public void TryLogin()
        {
            // Only raises CredentialsChanged. Nothing is submitted here.
            _credentialProviderEvents?.CredentialsChanged(credentialProviderEventsAdviseContext);
        }

        public void ChangePage(CredentialPage to)
        {
            CPLogHelper.Info($"{_credentialPage?.PageInfo} => {to.PageInfo}");
            _credentialPage = to;
            // Runs after the assignment because it switches on the new page's PageInfo.
            ClearDataOnPageChange();
            // Before Advise or after UnAdvise there is no sink, so Windows learns of the new page
            // only when it next asks.
            _credentialProviderEvents?.CredentialsChanged(credentialProviderEventsAdviseContext);
        }

        public void GoToHomePage()
        {
            CPLogHelper.Info($"DefaultLoginPage::{DefaultLoginPage}");
            ChangePage(GetHomePage());
        }

        /// <summary>
        /// Builds a new page on every call. GATEKEEPER_LOGIN_PAGE and any unlisted value fall to
        /// the Bluetooth PIN page.
        /// </summary>
        public CredentialPage GetHomePage()
        {
            switch (DefaultLoginPage)
            {
                case LoginPages.SERVICE_NOT_RUNNING_PAGE:
                    return new ServiceNotRunningPage(this);
                case LoginPages.COMPUTER_ACCESS_LOCKED_PAGE:
                    return new AccessLockedPage(this);
                case LoginPages.USER_NOT_CONNECTED_PAGE:
                    return new UserNotConnectedPage(this);
                case LoginPages.SMARTCARD_PIN_PAGE:
                    return new SmartCardPINPage(this);
                case LoginPages.SMARTCARD_SCAN_PAGE:
                    return new SmartcardScanPage(this);
                case LoginPages.OTP_LOGIN_PAGE:
                    return new OTPPage(this, null);
                case LoginPages.OTP_EMAIL_PAGE:
                    return new EmailPage(this);
                default:
                    return new GateKeeperLoginPage(this);
            }
        }

        /// <summary>
        /// CredUI asks the connected user: not connected, smart card, OTP, else the Bluetooth PIN.
        /// </summary>
        public void SetDefaultPageCredUI()
        {
            // The service state is tested first, so a stopped service wins over any client status.
            if (ServiceState != GateKeeperServiceState.Running || ClientStatus == null)
                DefaultLoginPage = LoginPages.SERVICE_NOT_RUNNING_PAGE;
            else if (!ClientStatus.UserConnected)
                DefaultLoginPage = LoginPages.USER_NOT_CONNECTED_PAGE;
            else if (ClientStatus.DeviceType == DeviceType.SmartCard)
                DefaultLoginPage = LoginPages.SMARTCARD_PIN_PAGE;
            else if (ClientStatus.IsOtp)
                DefaultLoginPage = LoginPages.OTP_LOGIN_PAGE;
            else
                DefaultLoginPage = LoginPages.GATEKEEPER_LOGIN_PAGE;
            // Set directly, not through ChangePage, so no flow data is cleared and no event is
            // raised. The caller decides when Windows is told.
            _credentialPage = GetHomePage();
        }

        /// <summary>
        /// The logon and unlock screens take anyone's login: a locked computer shows the lock, a
        /// Remote Desktop session or the Windows login type the manual login (e-mail, then OTP),
        /// the smart-card login type the card scan, else the Bluetooth PIN.
        /// </summary>
        public void SetDefaultPageLoginScreen()
        {
            if (ServiceState != GateKeeperServiceState.Running || ClientStatus == null)
                DefaultLoginPage = LoginPages.SERVICE_NOT_RUNNING_PAGE;
            else if (ClientStatus.AccessLockState)
                DefaultLoginPage = LoginPages.COMPUTER_ACCESS_LOCKED_PAGE;
            else if (IsRemote || ClientStatus.DefaultLogin == CPLoginType.Windows)
                DefaultLoginPage = LoginPages.OTP_EMAIL_PAGE;
            else if (ClientStatus.DefaultLogin == CPLoginType.ManualSmartcard)
                DefaultLoginPage = LoginPages.SMARTCARD_SCAN_PAGE;
            else
                DefaultLoginPage = LoginPages.GATEKEEPER_LOGIN_PAGE;
            _credentialPage = GetHomePage();
        }

        /// <summary>
        /// Recomputes the default page from the current status, then switches to it through
        /// ChangePage, which notifies Windows.
        /// </summary>
        public void HandleRefresh(string source = "")
        {
            CPLogHelper.Info($"Source: {source}::Usage::{Usage}");
            SetDefaultPage();
            GoToHomePage();
        }

        public async Task<bool> ClearFailedLoginAttempts()
        {
            var result = await APICalls.CPClearFailedLoginAttempts();
            CPLogHelper.Info($"Result::{result.Succeeded}::ErrorMessage::{result.ErrorMessage}");
            return result.Succeeded;
        }

        public async Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential)
        {
            Result<CPUpdateResponse> result = await APICalls.CPUpdateCredential(new CPUpdateCredentialDto
            {
                Credential = credential,
                CredentialID = credentialID,
                CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI
            }, SessionId);
            CPLogHelper.Info($"UpdateCredential Result: {result.Succeeded}");
            return result;
        }

        public async Task<bool> ConnectUser()
        {
            var credential = ChosenCredential;
            // Without a chosen credential the service is not called.
            if (credential == null)
                return false;
            var result = await APICalls.CPConnectUser(new CPConnectCredentialDto
            {
                CredentialID = credential.CredentialID,
                DeviceID = credential.DeviceID,
                UserID = credential.UserID,
                IsOtp = credential.IsOtp,
                IsLogin = Usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI
            }, SessionId);
            CPLogHelper.Info($"Result::{result.Succeeded}::ErrorMessage::{result.ErrorMessage}");
            return result.Succeeded;
        }

        public async Task<bool> DisconnectUser()
        {
            var result = await APICalls.CPDisconnectUser(SessionId);
            CPLogHelper.Info($"Result::{result.Succeeded}::ErrorMessage::{result.ErrorMessage}");
            return result.Succeeded;
        }

        /// <summary>
        /// Starts the self-registration program installed beside this provider, after closing one
        /// still running.
        /// </summary>
        public void LaunchRegistrationUtility()
        {
            try
            {
                // Stops a running instance first, so only one is open.
                ProcessHelper.ExecuteStopCommand();
                // Looked up beside this assembly's file, not in the working directory.
                string folder = Path.GetDirectoryName(typeof(GKCP).Assembly.Location);
                Process.Start(Path.Combine(folder, "GateKeeper.Registration.Windows.exe"));
            }
            catch (Exception ex)
            {
                // The failure is only logged; the caller gets no sign of it.
                CPLogHelper.Error(ex, "Could not start the registration utility");
            }
        }

        #endregion

        #region ICredentialProvider

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            // A separator line in the log marks the start of each scenario.
            CPLogHelper.Info("==================================================", null, "");
            CPLogHelper.Info($"Scenario: {cpus}");
            // Set before Initialize, because the default page and the status ping read Usage. It
            // is also stored for scenarios that are declined.
            Usage = cpus;
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    Initialize();
                    return HResultValues.S_OK;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                    // These scenarios are declined. Unknown values are rejected as invalid
                    // arguments.
                    return HResultValues.E_NOTIMPL;
                default:
                    return HResultValues.E_INVALIDARG;
            }
        }

        /// <summary>
        /// Remote Desktop hands on the account its user typed (CredSSP), serialized for this
        /// provider. In a remote session, at logon or unlock, it is kept as the candidate that the
        /// GateKeeper login must match; any other serialization is not taken.
        /// </summary>
        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            CPLogHelper.Info($"{Usage}::Provider::{pcpcs.clsidCredentialProvider}");
            // Only a remote logon or unlock with a serialization for this provider's CLSID is
            // taken. Anything else also drops an earlier candidate.
            if (!IsRemote || pcpcs.clsidCredentialProvider != new Guid(Constants.CredentialProviderGUID) ||
                (Usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON && Usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION))
            {
                CredSSPCandidate = null;
                return HResultValues.E_NOTIMPL;
            }

            // The unmanaged buffer of cbSerialization bytes is copied before either parser reads
            // it.
            var buffer = new byte[pcpcs.cbSerialization];
            Marshal.Copy(pcpcs.rgbSerialization, buffer, 0, buffer.Length);
            // Tries the CredUnpackAuthenticationBuffer form first, then the Kerberos interactive
            // layout. That layout depends on the Architecture set in Initialize.
            if (CredentialPackingHelper.TryUnpackWithCredUnpackAuthenticationBuffer(buffer, out string username, out string domain, out byte[] blob) ||
                KerberosPackingHelper.TryUnpackKerbInteractive(buffer, Architecture, out username, out domain, out blob))
            {
                CredSSPCandidate = new CredSSPCandidate { UserName = username, Domain = domain, OriginalBlob = blob };
                return HResultValues.S_OK;
            }
            // A buffer that neither parser reads clears the candidate, so an older account is not
            // matched.
            CredSSPCandidate = null;
            return HResultValues.E_FAIL;
        }

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            CPLogHelper.Info("Called");
            // With a null sink, the listeners are still started.
            if (pcpe != null)
            {
                credentialProviderEventsAdviseContext = upAdviseContext;
                _credentialProviderEvents = pcpe;
                // This reference is balanced by the Release in UnAdvise.
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpe));
            }
            InitiateDataProvider();
            return HResultValues.S_OK;
        }

        public int UnAdvise()
        {
            CPLogHelper.Info("Called");
            if (_credentialProviderEvents != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(_credentialProviderEvents));
                _credentialProviderEvents = null;
                credentialProviderEventsAdviseContext = 0;
            }
            FinishDataProvider();
            return HResultValues.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            pdwCount = (uint)_credentialPage.Controls.Count;
            return HResultValues.S_OK;
        }

        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            if (dwIndex >= _credentialPage.Controls.Count)
                return HResultValues.E_INVALIDARG;

            var item = _credentialPage.Controls[(int)dwIndex];
            var descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = item.FieldType,
                dwFieldID = dwIndex,
                pszLabel = item.Label
            };
            // The descriptor is placed in CoTaskMem memory, whose ownership passes to the caller.
            // Only its address is written to ppcpfd.
            IntPtr structurePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(descriptor));
            Marshal.StructureToPtr(descriptor, structurePointer, false);
            Marshal.StructureToPtr(structurePointer, ppcpfd, false);
            return HResultValues.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            // There is always one credential, the current page, at index 0, and it never logs on
            // automatically.
            pdwCount = 1;
            pdwDefault = 0;
            pbAutoLogonWithDefault = 0;
            return HResultValues.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // The index is not checked; the current page is always returned.
            ppcpc = _credentialPage;
            return HResultValues.S_OK;
        }

        #endregion

        private void Initialize()
        {
            // Architecture and session are read before the ping and the listeners, which use them.
            Architecture = GenericHelper.GetOSArchitecture();
            SessionId = GenericHelper.GetSessionId();
            _logo = GenericHelper.GetLogo();
            CPLogHelper.Info($"Architecture::{Architecture}::Session ID::{SessionId}");
            // Reset for every scenario, so quick unlock gets one try per screen.
            AttemptedQuickUnlock = false;
            // Pinged on a worker thread so SetUsageScenario does not wait for the service.
            Task.Run(() => SendStatusPing());
            // Reads the static ServiceState and ClientStatus, which may still hold values from an
            // earlier prompt in this process.
            SetDefaultPage();
        }

        private void SetDefaultPage()
        {
            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                SetDefaultPageCredUI();
            else
                SetDefaultPageLoginScreen();
        }

        private void InitiateDataProvider()
        {
            try
            {
                DataProvider.Instance.StartBackgroundListeners(SessionId);
                // Handlers are attached after the listeners start. A failure is logged by its
                // message only.
                DataProvider.Instance.OnClientStatusReceived += Instance_OnClientStatusReceived;
                DataProvider.Instance.OnGateKeeperServiceStateChanged += Instance_OnGateKeeperServiceStateChanged;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error(ex.Message ?? "");
            }
        }

        private void FinishDataProvider()
        {
            try
            {
                // Handlers are removed first, so this instance gets no more events once its sink
                // is released.
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                DataProvider.Instance.OnGateKeeperServiceStateChanged -= Instance_OnGateKeeperServiceStateChanged;
                DataProvider.Instance.StopBackgroundListeners();
                if (DataProvider.Instance.HasSubscribedToEvents)
                    _ = DataProvider.Instance.UnsubscribeFromEventsAsync();
            }
            catch (Exception)
            {
            }
        }

        private void Instance_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            CPLogHelper.Info($"ServiceState::{e.ServiceState}");
            ServiceState = e.ServiceState;
            if (ServiceState == GateKeeperServiceState.Running)
            {
                // The touch-token, quick-unlock and card events come over the service's event pipe.
                if (!DataProvider.Instance.HasSubscribedToEvents)
                    _ = DataProvider.Instance.SubscribeToEventsAsync();
                // Only the not-running page is left for the home page; any other page stays as it
                // is.
                if (_credentialPage is ServiceNotRunningPage)
                    HandleRefresh(nameof(Instance_OnGateKeeperServiceStateChanged));
            }
            else
            {
                // The texts are set before the page change, so the new page shows them.
                StatusText = SERVICE_NOT_RUNNING_STATUS_TEXT;
                LockoutText = string.Empty;
                // Not re-created when already shown, which would reset the page and raise another
                // event.
                if (!(_credentialPage is ServiceNotRunningPage))
                    ChangePage(new ServiceNotRunningPage(this));
            }
        }

        private void Instance_OnClientStatusReceived(object sender, ClientStatusReceivedEventArgs e)
        {
            ServiceState = e.ClientStatusResult.Succeeded ? GateKeeperServiceState.Running : GateKeeperServiceState.NotRunning;
            // A missing status becomes an empty one, because the setter ignores null and would
            // keep the old status.
            ClientStatus = DataProvider.Instance.ClientStatus ?? new CPClientStatus();
        }

        private void UpdateStatusTextOnClientStatusChange()
        {
            try
            {
                if (ServiceState != GateKeeperServiceState.Running)
                {
                    StatusText = SERVICE_NOT_RUNNING_STATUS_TEXT;
                    LockoutText = string.Empty;
                    return;
                }
                // Switches to the lock page unless it is already shown or no page exists yet.
                if (ClientStatus.AccessLockState && _credentialPage != null && _credentialPage.PageInfo != LoginPages.COMPUTER_ACCESS_LOCKED_PAGE)
                    ChangePage(new AccessLockedPage(this));

                var bleText = ClientStatus.BLECount > 0 ? "ON" : "OFF";
                var scText = ClientStatus.SCCount > 0 ? "ON" : "OFF";
                var hubText = ClientStatus.ServerStatus == ServerStatus.Connected ? "ON" : "OFF";
                // BLECount 2, SCCount 0 and a connected hub give "Bluetooth: ON Card Reader: OFF
                // Hub: ON".
                StatusText = $"Bluetooth: {bleText} Card Reader: {scText} Hub: {hubText}";
                // -1 hides the line; 3 gives "Access attempts left: 3".
                LockoutText = ClientStatus.AccessLockCountsLeft == -1 ? string.Empty : $"Access attempts left: {ClientStatus.AccessLockCountsLeft}";
            }
            catch (Exception ex)
            {
                CPLogHelper.Error(ex.Message);
            }
        }

        /// <summary>
        /// Entering the login, choice or manual pages starts a new credential flow.
        /// </summary>
        private void ClearDataOnPageChange()
        {
            // Pages not listed keep the flow's state, so later pages such as password verification
            // still see ChosenCredential.
            switch (_credentialPage.PageInfo)
            {
                case LoginPages.GATEKEEPER_LOGIN_PAGE:
                case LoginPages.SELECT_CRED_PAGE:
                case LoginPages.WINDOWS_LOGIN_PAGE:
                case LoginPages.OTP_EMAIL_PAGE:
                    ChosenCredential = null;
                    UpdatedPassword = null;
                    ChangedCredential = false;
                    VerifyPassword = null;
                    WindowsLoginCredential = null;
                    break;
            }
        }

        private void SendStatusPing()
        {
            try
            {
                // Up to 60 pings back to back, stopping at the first success. An exception ends
                // the loop silently.
                int retryCount = 0;
                bool retry;
                do
                {
                    retryCount++;
                    // RunSync blocks this worker thread for each ping.
                    retry = !AsyncHelper.RunSync(() => APICalls.CPPing(Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, SessionId)).Succeeded;
                } while (retry && retryCount < 60);
            }
            catch (Exception)
            {
            }
        }
    }
}
