using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProvider.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.DataService.Windows;
using Serilog;
using System;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Remote
{
    /// <summary>
    /// The provider for Remote Desktop hosts: the class Windows creates by this CLSID. As in the
    /// logon provider it forked from, it keeps the page shown (one credential, the current page)
    /// and the state the pages share, and follows the service's status. On a remote host the
    /// user is the one connected to GateKeeper, so every page asks for that user (CredUI calls).
    /// </summary>
    [ComVisible(true)]
    [Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d3")]
    [ClassInterface(ClassInterfaceType.None)]
    public class GKCP : ICredentialProvider
    {
        private CredentialPage _credentialPage;
        private ICredentialProviderEvents _events;
        private ulong _adviseContext;
        private LoginPages _homePage;
        private string _statusText = "";

        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage { get; private set; }
        public int SessionId { get; private set; } = -1;
        public Bitmap Logo { get; private set; }
        public CPGateKeeperServiceState ServiceState { get; private set; }
        public CPClientStatus ClientStatus { get; private set; } = new CPClientStatus();
        public CPFindCredentialsResponseCredential ChosenCredential { get; set; }
        public string UpdatedPassword { get; set; }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                // CredentialsChanged is raised only on a real change, so repeated identical status
                // updates do not make Windows re-read the credential.
                if (_statusText != value)
                {
                    _statusText = value;
                    // Before Advise or after UnAdvise there is no sink, and no event is raised.
                    _events?.CredentialsChanged(_adviseContext);
                }
            }
        }

        public void TryLogin() => _events?.CredentialsChanged(_adviseContext);

        public void ChangePage(CredentialPage page)
        {
            // The current page may still be null here, but page must not be, since its PageInfo is
            // read.
            Log.Information(LogMethodCall.MethodCall($"{_credentialPage?.PageInfo} => {page.PageInfo}"));
            _credentialPage = page;
            _events?.CredentialsChanged(_adviseContext);
        }

        public void GoToHomePage()
        {
            switch (_homePage)
            {
                case LoginPages.SERVICE_NOT_RUNNING_PAGE: ChangePage(new ServiceNotRunningPage(this)); break;
                case LoginPages.USER_NOT_CONNECTED_PAGE: ChangePage(new UserNotConnectedPage(this)); break;
                case LoginPages.SMARTCARD_PIN_PAGE: ChangePage(new SmartCardPINPage(this)); break;
                case LoginPages.OTP_LOGIN_PAGE: ChangePage(new OTPPage(this, null)); break;
                default: ChangePage(new GateKeeperLoginPage(this)); break;
            }
        }

        /// <summary>
        /// The home page for the connected user: the service not running, no user connected, the
        /// smart-card PIN, the OTP code, or else the Bluetooth PIN.
        /// </summary>
        public void SetDefaultPageRemoteLogin()
        {
            // The order sets priority: a stopped service wins over every other state, then a
            // missing user, smart card, OTP, and finally the Bluetooth PIN.
            if (ServiceState != CPGateKeeperServiceState.RUNNING)
                _homePage = LoginPages.SERVICE_NOT_RUNNING_PAGE;
            else if (!ClientStatus.UserConnected)
                _homePage = LoginPages.USER_NOT_CONNECTED_PAGE;
            else if (ClientStatus.DeviceType == DeviceType.SmartCard)
                _homePage = LoginPages.SMARTCARD_PIN_PAGE;
            else if (ClientStatus.IsOtp)
                _homePage = LoginPages.OTP_LOGIN_PAGE;
            else
                _homePage = LoginPages.GATEKEEPER_LOGIN_PAGE;
            Log.Information(LogMethodCall.MethodCall($"{_homePage}"));
        }

        public Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential) =>
            APICalls.CPUpdateCredential(new CPUpdateCredentialDto { Credential = credential, CredentialID = credentialID, CredUI = true }, SessionId);

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            Log.Information(LogMethodCall.MethodCall($"Scenario: {cpus}"));
            Usage = cpus;
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    SessionId = GenericHelper.GetSessionId();
                    Logo = GenericHelper.GetLogo();
                    // The home page is computed here but only shown by GoToHomePage. The first
                    // page is always ServiceNotRunningPage.
                    SetDefaultPageRemoteLogin();
                    _credentialPage = new ServiceNotRunningPage(this);
                    return HResultValues.S_OK;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                    // These scenarios return E_NOTIMPL, so this provider does not take part in
                    // them.
                    return HResultValues.E_NOTIMPL;
                default:
                    return HResultValues.E_INVALIDARG;
            }
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs) => HResultValues.E_NOTIMPL;

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            if (pcpe != null)
            {
                _adviseContext = upAdviseContext;
                _events = pcpe;
                // Pairs with the Release in UnAdvise, holding the events sink while it is kept.
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpe));
            }
            // The handlers are subscribed even when pcpe is null; UnAdvise removes them.
            DataProvider.Instance.OnClientStatusReceived += OnClientStatusReceived;
            DataProvider.Instance.OnGateKeeperServiceStateChanged += OnServiceStateChanged;
            // SessionId is the one set by SetUsageScenario, or -1 if Advise comes first.
            DataProvider.Instance.StartBackgroundListeners(SessionId);
            return HResultValues.S_OK;
        }

        public int UnAdvise()
        {
            DataProvider.Instance.OnClientStatusReceived -= OnClientStatusReceived;
            DataProvider.Instance.OnGateKeeperServiceStateChanged -= OnServiceStateChanged;
            DataProvider.Instance.StopBackgroundListeners();
            if (_events != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(_events));
                _events = null;
            }
            return HResultValues.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            // The count comes from the current page, so each page change must raise
            // CredentialsChanged for Windows to re-read the fields.
            pdwCount = (uint)_credentialPage.Controls.Count;
            return HResultValues.S_OK;
        }

        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            // The index doubles as the field ID.
            if (dwIndex >= _credentialPage.Controls.Count)
                return HResultValues.E_INVALIDARG;
            var control = _credentialPage.Controls[(int)dwIndex];
            var descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR { cpft = control.FieldType, dwFieldID = dwIndex, pszLabel = control.Label };
            // CoTaskMem is used because the caller frees the descriptor with CoTaskMemFree.
            IntPtr structurePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(descriptor));
            Marshal.StructureToPtr(descriptor, structurePointer, false);
            // Writes the descriptor's address into the caller's out slot.
            Marshal.StructureToPtr(structurePointer, ppcpfd, false);
            return HResultValues.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            // There is always exactly one credential, at index 0, with no automatic logon.
            pdwCount = 1;
            pdwDefault = 0;
            pbAutoLogonWithDefault = 0;
            return HResultValues.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // dwIndex is ignored and the current page is always returned.
            ppcpc = _credentialPage;
            return HResultValues.S_OK;
        }

        private void OnServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            ServiceState = e.ServiceState;
            // A running service leaves the page alone; the next client status update refreshes the
            // status text.
            if (ServiceState == CPGateKeeperServiceState.RUNNING)
                return;
            StatusText = "GateKeeper Service is not running";
            // Replacing an existing ServiceNotRunningPage would raise CredentialsChanged again for
            // no change.
            if (!(_credentialPage is ServiceNotRunningPage))
                ChangePage(new ServiceNotRunningPage(this));
        }

        private void OnClientStatusReceived(object sender, ClientStatusReceivedEventArgs e)
        {
            // A failed status request counts as the service not running, but it does not change
            // the page here.
            ServiceState = e.ClientStatusResult.Succeeded ? CPGateKeeperServiceState.RUNNING : CPGateKeeperServiceState.NOT_RUNNING;
            // The fallback keeps ClientStatus from ever being null.
            ClientStatus = DataProvider.Instance.ClientStatus ?? new CPClientStatus();
            // For example, BLECount 2, SCCount 0 and a connected hub give "Bluetooth: ON Card
            // Reader: OFF Hub: ON".
            if (ServiceState == CPGateKeeperServiceState.RUNNING)
                StatusText = $"Bluetooth: {(ClientStatus.BLECount > 0 ? "ON" : "OFF")} Card Reader: {(ClientStatus.SCCount > 0 ? "ON" : "OFF")} Hub: {(ClientStatus.ServerStatus == ServerStatus.Connected ? "ON" : "OFF")}";
        }
    }
}
