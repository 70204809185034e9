/*
 * Implements a COM-visible Windows credential provider that only becomes active in the CredUI
 * usage scenario, and only when GenericHelper.GetIsCredUI returns true. It picks one of several
 * credential pages from the GateKeeper service state and the client status, and gives that page to
 * the host as its single credential. SetUsageScenario runs Initialize, which reads architecture,
 * session and logo, starts a background ping and chooses the starting page. Advise then stores the
 * host's event sink and starts DataProvider listeners, whose events update static state that
 * rewrites the status text, lockout text and sometimes the page. Any change the host must show is
 * pushed through CredentialsChanged, which asks the host to enumerate credentials and fields
 * again.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// The Guid is the class ID the host uses to create this provider, and ClassInterfaceType.None
    /// exposes only the implemented interfaces to COM.
    /// </summary>
    [ComVisible(true)]
    [Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d5")]
    [ClassInterface(ClassInterfaceType.None)]
    public class GKCP : ICredentialProvider, IGKCPContext
    {
        /// <summary>
        /// Shown whenever the service is reported as not running, both by the service-state handler
        /// and by the status-text update.
        /// </summary>
        private const string SERVICE_NOT_RUNNING_STATUS_TEXT = "GateKeeper Service is not running";

        #region Private Static GKCPContext Variables

        /// <summary>
        /// These fields are static, so their values are shared by every GKCP instance in the
        /// process and outlive any one instance; the context properties below read and write them.
        /// </summary>
        private static GateKeeperServiceState _serviceState;
        private static CPClientStatus _clientStatus = new CPClientStatus();
        private static string _lockoutText = "";
        private static bool _changedCredential = false;
        /// <summary>
        /// Starts in the same format UpdateStatusTextOnClientStatusChange builds, with every device
        /// off.
        /// </summary>
        private static string _statusText = "Bluetooth: OFF Card Reader: OFF Hub: OFF";
        private static Bitmap _logo = null;

        /// <summary>
        /// ClearDataOnPageChange resets these per-flow values to null, not to the empty values they
        /// start with.
        /// </summary>
        private static string _verifyPassword = string.Empty;
        private static string _updatedPassword = string.Empty;
        private static CPFindCredentialsResponseCredential _chosenCredential = new CPFindCredentialsResponseCredential();
        private static NetworkCredential _windowsLoginCredential = null;

        #endregion Private Static GKCPContext Variables

        #region Private Variables

        /// <summary>
        /// Stays -1 until Initialize runs; Advise passes it to the DataProvider listeners, so it
        /// must be set before Advise is called.
        /// </summary>
        private int _sessionId = -1;
        private LoginPages _defaultLoginPage;
        private Architecture _architecture = System.Runtime.InteropServices.Architecture.X64;

        private CredentialPage _credentialPage;
        private ICredentialProviderEvents _credentialProviderEvents;
        private ulong credentialProviderEventsAdviseContext;
        /// <summary>
        /// A one-shot flag set by TryLogin and reset in GetCredentialCount after it has been
        /// reported once.
        /// </summary>
        private bool tryLogin;
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO _usage;

        /// <summary>
        /// Raised by the Usage setter, and only when the scenario actually changes.
        /// </summary>
        private event EventHandler<_CREDENTIAL_PROVIDER_USAGE_SCENARIO> OnUsageScenarioUpdated;

        #endregion Private Variables

        #region GKCPContext

        public int SessionId
        {
            get => _sessionId;
            set => _sessionId = value;
        }

        public Architecture Architecture
        {
            get => _architecture;
            set => _architecture = value;
        }

        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage
        {
            get => _usage;
            set
            {
                // Setting the same scenario again raises no event.
                if (_usage != value)
                {
                    _usage = value;
                    OnUsageScenarioUpdated?.Invoke(this, value);
                }
            }
        }

        public GateKeeperServiceState ServiceState
        {
            get => _serviceState;
            set
            {
                // Unlike the text properties, a service-state change does not notify the host
                // here; the handlers decide whether a page or the text must change.
                if (_serviceState != value)
                {
                    _serviceState = value;
                }
            }
        }

        public CPClientStatus ClientStatus
        {
            get => _clientStatus;
            set
            {
                // A null status is ignored, so _clientStatus keeps its last value and is never
                // null.
                if (value != null)
                {
                    // Compared before the overwrite, and only on these four fields; a change only
                    // to UserConnected, DeviceType or AccessLockState does not refresh the text.
                    // For example, BLECount going from 0 to 1 triggers the update.
                    bool isTrigger = _clientStatus != null &&
                        (_clientStatus.BLECount != value.BLECount ||
                        _clientStatus.SCCount != value.SCCount ||
                        _clientStatus.ServerStatus != value.ServerStatus ||
                        _clientStatus.AccessLockCountsLeft != value.AccessLockCountsLeft);

                    _clientStatus = value;

                    if (isTrigger)
                    {
                        UpdateStatusTextOnClientStatusChange();
                    }
                }
            }
        }

        public string LockoutText
        {
            get => _lockoutText;
            set
            {
                if (_lockoutText != value)
                {
                    _lockoutText = value;
                    // Before Advise the event sink is null, so changes are only stored and the
                    // host is not told.
                    _credentialProviderEvents?.CredentialsChanged(credentialProviderEventsAdviseContext);
                }
            }
        }

        public bool ChangedCredential
        {
            get => _changedCredential;
            set => _changedCredential = value;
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

        public Bitmap Logo
        {
            get => _logo;
            set
            {
                if (_logo != value)
                {
                    _logo = value;
                    _credentialProviderEvents?.CredentialsChanged(credentialProviderEventsAdviseContext);
                }
            }
        }

        public string VerifyPassword
        {
            get => _verifyPassword;
            set => _verifyPassword = value;
        }

        public string UpdatedPassword
        {
            get => _updatedPassword;
            set => _updatedPassword = value;
        }

        public CPFindCredentialsResponseCredential ChosenCredential
        {
            get => _chosenCredential;
            set => _chosenCredential = value;
        }

        public NetworkCredential WindowsLoginCredential
        {
            get => _windowsLoginCredential;
            set => _windowsLoginCredential = value;
        }

        public LoginPages DefaultLoginPage
        {
            get => _defaultLoginPage;
            set => _defaultLoginPage = value;
        }

        #endregion

        /// <summary>
        /// Reading CPLogHelper.IsInitialized makes the logger's static initialization run before
        /// any member of this class logs.
        /// </summary>
        static GKCP()
        {
            _ = CPLogHelper.IsInitialized;
        }

        public GKCP()
        {
        }

        #region Public Methods

        /// <summary>
        /// Called from SetUsageScenario for CredUI. The ServiceNotRunningPage set here is only a
        /// placeholder, because SetDefaultPageCredUI replaces it from the current static service
        /// state and client status.
        /// </summary>
        public void Initialize()
        {
            CPLogHelper.Info("Called");
            Architecture = GenericHelper.GetOSArchitecture();
            CPLogHelper.Info($"Architecture::{Architecture}");
            SessionId = GenericHelper.GetSessionId();
            CPLogHelper.Info($"Session ID: {_sessionId}");

            // The Logo setter only notifies the host if an event sink is already stored.
            Logo = GenericHelper.GetLogo();
            CPLogHelper.Info("GetLogo Called");

            _credentialPage = new ServiceNotRunningPage(this);
            DefaultLoginPage = LoginPages.ServiceNotRunning;

            // The ping runs on the thread pool and is not awaited, so Initialize returns without
            // waiting for the service; the page chosen below reflects only the state already
            // known.
            Task.Run(() =>
            {
                SendStatusPing();
            });

            SetDefaultPageCredUI();

            CPLogHelper.Info("Completed");
        }

        /// <summary>
        /// Sets the flag and then makes the host re-enumerate, so its next GetCredentialCount
        /// reports auto-logon for the default credential.
        /// </summary>
        public void TryLogin()
        {
            tryLogin = true;
            _credentialProviderEvents.CredentialsChanged(credentialProviderEventsAdviseContext);
        }

        /// <summary>
        /// The new page must be assigned before ClearDataOnPageChange, which looks at the new
        /// page's PageInfo; the notification comes last so the host reads the new page's fields.
        /// </summary>
        public void ChangePage(CredentialPage to)
        {
            CPLogHelper.Info($"{_credentialPage.PageInfo} => {to.PageInfo}");
            _credentialPage = to;
            ClearDataOnPageChange();
            _credentialProviderEvents.CredentialsChanged(credentialProviderEventsAdviseContext);
        }

        public void GoToHomePage()
        {
            CPLogHelper.Info($"DefaultLoginPage::{DefaultLoginPage}");
            ChangePage(GetHomePage());
        }

        /// <summary>
        /// Builds a fresh page on every call. ServiceNotRunning and any other value not listed fall
        /// to the default and yield GateKeeperLoginPage.
        /// </summary>
        public CredentialPage GetHomePage()
        {
            switch (DefaultLoginPage)
            {
                case LoginPages.GateKeeper:
                    return new GateKeeperLoginPage(this);
                case LoginPages.SmartCardPin:
                    return new SmartCardPINPage(this);
                case LoginPages.OTP:
                    return new OTPPage(this, null);
                case LoginPages.UserNotConnected:
                    return new UserNotConnectedPage(this);
                default:
                    return new GateKeeperLoginPage(this);
            }
        }

        /// <summary>
        /// Returns only the Succeeded flag; the error message is logged but not passed back to the
        /// caller.
        /// </summary>
        public async Task<bool> ClearFailedLoginAttempts()
        {
            var result = await APICalls.CPClearFailedLoginAttempts();
            CPLogHelper.Info($"Result::{result.Succeeded}::ErrorMessage::{result.ErrorMessage}");
            return result.Succeeded;
        }

        public async Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential)
        {
            // The update is marked CredUI = true and sent together with this provider's session
            // id.
            Result<CPUpdateResponse> result = await APICalls.CPUpdateCredential(new CPUpdateCredentialDto
            {
                Credential = credential,
                CredentialID = credentialID,
                CredUI = true
            }, SessionId);

            CPLogHelper.Info($"UpdateCredential Result: {result.Succeeded}");
            return result;
        }

        /// <summary>
        /// Checks run in priority order: user not connected, then smart card, then OTP, then the
        /// GateKeeper page. For example, a connected user with DeviceType SmartCard and IsOtp true
        /// gets SmartCardPin. The page is assigned directly, without notifying the host.
        /// </summary>
        public void SetDefaultPageCredUI()
        {
            CPLogHelper.Info($"ServiceState::{ServiceState}");
            if (ServiceState == GateKeeperServiceState.Running && ClientStatus != null)
            {
                if (!ClientStatus.UserConnected)
                {
                    DefaultLoginPage = LoginPages.UserNotConnected;
                    _credentialPage = new UserNotConnectedPage(this);
                    return;
                }
                if (ClientStatus.DeviceType == DeviceType.SmartCard)
                {
                    DefaultLoginPage = LoginPages.SmartCardPin;
                    _credentialPage = new SmartCardPINPage(this);
                    return;
                }
                if (ClientStatus.IsOtp)
                {
                    DefaultLoginPage = LoginPages.OTP;
                    _credentialPage = new OTPPage(this, null);
                    return;
                }
                DefaultLoginPage = LoginPages.GateKeeper;
                _credentialPage = new GateKeeperLoginPage(this);
                return;
            }
            DefaultLoginPage = LoginPages.ServiceNotRunning;
            _credentialPage = new ServiceNotRunningPage(this);
        }

        /// <summary>
        /// SetDefaultPageCredUI first chooses DefaultLoginPage, and GoToHomePage then builds a new
        /// page from it and notifies the host. Because of GetHomePage's default, a
        /// ServiceNotRunning choice ends on GateKeeperLoginPage.
        /// </summary>
        public void HandleRefresh(string source = "")
        {
            CPLogHelper.Info($"Source: {source}::Usage::{Usage}");
            SetDefaultPageCredUI();
            GoToHomePage();
        }

        #endregion

        #region ICredentialProvider

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            CPLogHelper.Info("==================================================", null, "");
            CPLogHelper.Info($"Scenario: {cpus}");
            // Usage is recorded before the switch, so unsupported scenarios are stored as well.
            Usage = cpus;

            switch (cpus)
            {
                // The guarded case is tried first; CPUS_CREDUI without GetIsCredUI falls to the
                // next case and returns E_NOTIMPL, and values not listed return E_INVALIDARG.
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI when GenericHelper.GetIsCredUI():
                    Initialize();
                    return HResultValues.S_OK;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                    return HResultValues.E_NOTIMPL;
                default:
                    return HResultValues.E_INVALIDARG;
            }
        }

        /// <summary>
        /// Incoming serialized credentials are not accepted.
        /// </summary>
        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs) => HResultValues.E_NOTIMPL;

        /// <summary>
        /// The host's sink and context are kept for every later CredentialsChanged call, and an
        /// extra reference keeps the sink alive until UnAdvise releases it. The listeners are
        /// started even when pcpe is null.
        /// </summary>
        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            CPLogHelper.Info("Called");
            if (pcpe != null)
            {
                credentialProviderEventsAdviseContext = upAdviseContext;
                _credentialProviderEvents = pcpe;
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpe));
            }
            InitiateDataProvider();
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Releases the reference taken in Advise and clears the sink so later property changes
        /// stop notifying, then detaches and stops the DataProvider listeners.
        /// </summary>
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
            CPLogHelper.Info("==================================================", null, "");
            return HResultValues.S_OK;
        }

        /// <summary>
        /// The field count comes from the current page, so the host must re-query after every page
        /// change.
        /// </summary>
        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            pdwCount = (uint)_credentialPage.Controls.Count;
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Field IDs are the control indexes, so the order of a page's Controls defines its field
        /// IDs.
        /// </summary>
        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            if (dwIndex >= _credentialPage.Controls.Count)
                return HResultValues.E_INVALIDARG;

            var item = _credentialPage.Controls[(int)dwIndex];
            var temp = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = item.FieldType,
                dwFieldID = dwIndex,
                pszLabel = item.Label
            };

            // The descriptor is placed in COM task memory and its address is written into the
            // output slot ppcpfd; by the credential-provider convention the host frees it.
            IntPtr structurePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(temp));
            Marshal.StructureToPtr(temp, structurePointer, false);
            Marshal.StructureToPtr(structurePointer, ppcpfd, false);

            return HResultValues.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            // Always one credential, at index 0, with auto-logon only when TryLogin requested it.
            // GetCredentialAt therefore ignores dwIndex.
            pdwCount = 1;
            pdwDefault = 0;
            pbAutoLogonWithDefault = tryLogin ? 1 : 0;
            // Cleared here so that one TryLogin leads to only one auto-logon.
            tryLogin = false;

            return HResultValues.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // The page object itself serves as the credential, so a page change swaps the object
            // the host gets on its next enumeration.
            ppcpc = _credentialPage;
            return HResultValues.S_OK;
        }

        #endregion

        #region Private Methods

        private void InitiateDataProvider()
        {
            CPLogHelper.Info($"SessionId={SessionId}");
            try
            {
                // The listeners are started before the handlers are attached. An exception is only
                // logged, which leaves the provider without live status updates.
                DataProvider.Instance.StartBackgroundListeners(SessionId);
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
            CPLogHelper.Info("");
            try
            {
                // Handlers are detached before the listeners stop; any failure is swallowed so
                // UnAdvise still returns S_OK.
                DataProvider.Instance.OnClientStatusReceived -= Instance_OnClientStatusReceived;
                DataProvider.Instance.OnGateKeeperServiceStateChanged -= Instance_OnGateKeeperServiceStateChanged;
                DataProvider.Instance.StopBackgroundListeners();
                CPLogHelper.Info("Stop background listeners");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// When the service comes up, only the not-running page is refreshed and other pages are
        /// left as they are. When it goes down, the status and lockout text are reset and the page
        /// switches, unless it is already the not-running page.
        /// </summary>
        private void Instance_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            CPLogHelper.Info($"ServiceState::{e.ServiceState}");

            ServiceState = e.ServiceState;
            if (ServiceState == GateKeeperServiceState.Running)
            {
                if (_credentialPage is ServiceNotRunningPage)
                {
                    HandleRefresh(nameof(Instance_OnGateKeeperServiceStateChanged));
                }
            }
            else
            {
                StatusText = SERVICE_NOT_RUNNING_STATUS_TEXT;
                LockoutText = string.Empty;
                if (!(_credentialPage is ServiceNotRunningPage))
                {
                    ChangePage(new ServiceNotRunningPage(this));
                }
            }
        }

        private void Instance_OnClientStatusReceived(object sender, ClientStatusReceivedEventArgs e)
        {
            // ServiceState is set before ClientStatus because the ClientStatus setter may call
            // UpdateStatusTextOnClientStatusChange, which reads the service state. A null status
            // from DataProvider becomes an empty CPClientStatus.
            ServiceState = e.ClientStatusResult.Succeeded ? GateKeeperServiceState.Running : GateKeeperServiceState.NotRunning;
            ClientStatus = DataProvider.Instance.ClientStatus ?? new CPClientStatus();
        }

        private void UpdateStatusTextOnClientStatusChange()
        {
            CPLogHelper.Info("");
            try
            {
                if (ServiceState == GateKeeperServiceState.Running)
                {
                    // The AccessLockedPage is assigned without its own notification; the host sees
                    // it through the CredentialsChanged that the text setters below raise when
                    // either text changes.
                    if (ClientStatus.AccessLockState && _credentialPage != null && _credentialPage.PageInfo != LoginPages.AccessLock)
                    {
                        _credentialPage = new AccessLockedPage(this);
                    }

                    // For example, BLECount 2, SCCount 0 and a Connected server give "Bluetooth:
                    // ON Card Reader: OFF Hub: ON".
                    var bleText = ClientStatus.BLECount > 0 ? "ON" : "OFF";
                    var scText = ClientStatus.SCCount > 0 ? "ON" : "OFF";
                    var hubText = ClientStatus.ServerStatus == ServerStatus.Connected ? "ON" : "OFF";

                    StatusText = $"Bluetooth: {bleText} Card Reader: {scText} Hub: {hubText}";
                    // -1 hides the lockout line; a value of 3 gives "Access attempts left: 3".
                    LockoutText = ClientStatus.AccessLockCountsLeft == -1 ? string.Empty : $"Access attempts left: {ClientStatus.AccessLockCountsLeft}";
                }
                else
                {
                    StatusText = SERVICE_NOT_RUNNING_STATUS_TEXT;
                    LockoutText = string.Empty;
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error(ex.Message);
            }
        }

        private void ClearDataOnPageChange()
        {
            // Entering any of these pages drops the chosen credential, passwords and login
            // credential from the previous flow. Other pages, such as OTP, SmartCardPin or
            // AccessLock, keep these values.
            switch (_credentialPage.PageInfo)
            {
                case LoginPages.GateKeeper:
                case LoginPages.ChooseCredential:
                case LoginPages.ChangeCredential:
                case LoginPages.VerifyPassword:
                case LoginPages.VerifyPasswordResult:
                case LoginPages.UpdatedPassword:
                case LoginPages.WindowsLogin:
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
                bool retry = true;
                int retryCount = 0;

                // Pings up to 60 times, with no delay between attempts, and stops at the first
                // success; for example, success on the first call ends the loop after one attempt.
                // Each call blocks this thread-pool thread through RunSync.
                do
                {
                    retryCount++;
                    retry = !AsyncHelper.RunSync(() => APICalls.CPPing(true, SessionId)).Succeeded;
                } while (retry && retryCount < 60);

                // The one-second pause comes after the loop ends, not between attempts, and any
                // exception ends the ping silently.
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception)
            {

            }
        }
        #endregion
    }
}
