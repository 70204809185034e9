/*
 * Drives a credential-provider login UI: it holds one view model per login page, decides which
 * page is home, validates credentials through the GateKeeper service, and hands valid ones to the
 * credential provider through the bridge. The constructor copies session data from the bridge,
 * attaches to the shared DataProvider and builds every page, then Initialize starts on the
 * service-not-running page. Status events from the provider set ServiceState and ClientStatus,
 * pick the home page and move off that start page once the service reports OK. Found credentials
 * go from RespondToFindCredentialsResponse through CreateValidCredentialsResponse and
 * SetChosenCredential to HandleCredentialSubmission. Validation results then reach
 * LsaResultHandler, and SubmitCredentials passes the credential to the bridge when the handler
 * returns true. Results coming back from the provider are sent to the UI thread before
 * LsaResultHandler sees them.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Handlers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Interfaces;
using GateKeeper.CredentialProviderUI.Windows.Services;
using GateKeeper.CredentialProviderUI.Windows.Views;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels;

/// <summary>
/// Handles Root Events
/// </summary>
public class RootViewModel : NavigationViewModelBase
{
    #region Private Members
    /// <summary>
    /// Holds the process-wide DataProvider.Instance assigned in the constructor; every
    /// RootViewModel shares the same provider object.
    /// </summary>
    private GateKeeper.CredentialProviderUI.Windows.Services.DataProvider dataProvider;
    /// <summary>
    /// Used only for its Dispatcher, so login results raised by the bridge on another thread can be
    /// handled on the UI thread.
    /// </summary>
    private readonly Window _window;
    /// <summary>
    /// Created after all page view models exist; its Handle result decides in HandleLsaResult
    /// whether credentials go on to the bridge.
    /// </summary>
    private readonly LsaResultHandler _lsaResultHandler;
    private CPClientStatus _clientStatus;
    private GateKeeperServiceState _serviceState;
    /// <summary>
    /// Backing field of FindCredentialsResponse; a direct write to it raises no property change,
    /// unlike a write through the property setter.
    /// </summary>
    public CPFindCredentialsResponse _findCredentialsResponse;
    /// <summary>
    /// The credential that validation, submission, password updates and ConnectUser all read;
    /// ShowHomePage clears it through ResetCredentials.
    /// </summary>
    private CPFindCredentialsResponseCredential _chosenCredential;
    private CPFindUserByEmailResponse _findUserByEmailResponse;
    private string _accessLockText;
    private ImageSource _logo;
    private bool _isCapsLockOn;
    /// <summary>
    /// Keeping the timer in a field holds a reference to it for the view model's lifetime, so its
    /// 500 ms Caps Lock polling keeps running.
    /// </summary>
    private readonly System.Threading.Timer _capsLockTimer;
    /// <summary>
    /// Source of the session data copied in the constructor and the channel for submitting
    /// credentials and receiving login results.
    /// </summary>
    private readonly ICredentialProviderBridge _bridge;
    /// <summary>
    /// Zero until TryMarkQuickUnlockAttempted first runs, then one; nothing in this class sets it
    /// back to zero.
    /// </summary>
    private int _quickUnlockAttempted; // accessed via Interlocked
    /// <summary>
    /// Static, so it is shared by all instances; the constructor reads it to detach the previous
    /// instance's handler before attaching its own.
    /// </summary>
    private static RootViewModel _subscribedInstance; // last instance attached to the shared DataProvider

    public CPClientStatus ClientStatus
    {
        get => _clientStatus;
        // ClientVersion is derived from ClientStatus, so its change is raised here as well or
        // bound text would keep the old version.
        set
        {
            if (_clientStatus != value)
            {
                _clientStatus = value;
                OnPropertyChanged(nameof(ClientStatus));
                OnPropertyChanged(nameof(ClientVersion));
            }
        }
    }

    public GateKeeperServiceState ServiceState
    {
        get => _serviceState;
        set
        {
            // ServiceStateDisplay and IsServiceRunning both derive from ServiceState, so all three
            // notifications are raised together on a change.
            if (_serviceState != value)
            {
                _serviceState = value;
                OnPropertyChanged(nameof(ServiceState));
                OnPropertyChanged(nameof(ServiceStateDisplay));
                OnPropertyChanged(nameof(IsServiceRunning));
            }
        }
    }

    /// <summary>
    /// Shows "N/A" both when no status has arrived yet and when the status carries no version.
    /// </summary>
    public string ClientVersion => ClientStatus?.ClientVersion ?? "N/A";

    public string ServiceStateDisplay => ServiceState.ToString();

    /// <summary>
    /// Only the OK state counts as running; Unknown, which the status handler uses for a null
    /// event, does not.
    /// </summary>
    public bool IsServiceRunning => ServiceState == GateKeeperServiceState.OK;

    /// <summary>
    /// Represents the find credentials response.
    /// </summary>
    public CPFindCredentialsResponse FindCredentialsResponse
    {
        get => _findCredentialsResponse;
        set
        {
            // Assigning the same value raises no notification, so bindings refresh only on an
            // actual change.
            if (_findCredentialsResponse != value)
            {
                _findCredentialsResponse = value;
                OnPropertyChanged(nameof(FindCredentialsResponse));
            }
        }
    }

    /// <summary>
    /// Represents the current credential being processed.
    /// </summary>
    public CPFindCredentialsResponseCredential ChosenCredential
    {
        get => _chosenCredential;
        set
        {
            // Setting null here is how ResetCredentials and CreateValidCredentialsResponse drop a
            // previous selection before a new one is made.
            if (_chosenCredential != value)
            {
                _chosenCredential = value;
                OnPropertyChanged(nameof(ChosenCredential));
            }
        }
    }


    /// <summary>
    /// Represents the find user by email response.
    /// </summary>
    public CPFindUserByEmailResponse FindUserByEmailResponse
    {
        get => _findUserByEmailResponse;
        set
        {
            // Same change-only notification rule as the other credential properties;
            // ResetCredentials sets this back to null.
            if (_findUserByEmailResponse != value)
            {
                _findUserByEmailResponse = value;
                OnPropertyChanged(nameof(FindUserByEmailResponse));
            }
        }
    }

    /// <summary>
    /// Represents the access lock text to display on the UI.
    /// </summary>
    public string AccessLockText
    {
        get => _accessLockText;
        set
        {
            // Filled by the status handler from AccessLockCountsLeft whenever a ClientStatus is
            // present.
            if (_accessLockText != value)
            {
                _accessLockText = value;
                OnPropertyChanged(nameof(AccessLockText));
            }
        }
    }

    /// <summary>
    /// Represents the logo image source.
    /// </summary>
    public ImageSource Logo
    {
        get => _logo;
        // Private because only the constructor assigns it, from the bridge's bitmap; it stays null
        // if there was no bitmap or conversion failed.
        private set
        {
            if (_logo != value)
            {
                _logo = value;
                OnPropertyChanged(nameof(Logo));
            }
        }
    }

    /// <summary>
    /// Represents the OS architecture.
    /// </summary>
    public string Architecture => OSArchitecture.ToString();

    /// <summary>
    /// Represents the machine name.
    /// </summary>
    public string MachineName => Environment.MachineName;

    /// <summary>
    /// Represents whether Caps Lock is on.
    /// </summary>
    public bool IsCapsLockOn
    {
        get => _isCapsLockOn;
        set
        {
            // Written from the Caps Lock timer's callback, which runs on a thread-pool thread
            // rather than the UI thread.
            if (_isCapsLockOn != value)
            {
                _isCapsLockOn = value;
                OnPropertyChanged(nameof(IsCapsLockOn));
            }
        }
    }

    #endregion

    #region Public Properties

    /// <inheritdoc />
    public override GateKeeperLoginPageViewModel GateKeeperLoginPageViewModel { get; }

    /// <inheritdoc />
    public override ServiceNotRunningPageViewModel ServiceNotRunningPageViewModel { get; }

    /// <inheritdoc />
    public override MultipleCredentialsPageViewModel MultipleCredentialsPageViewModel { get; }

    /// <inheritdoc />
    public override SuccessPageViewModel SuccessPageViewModel { get; }

    /// <inheritdoc />
    public override EmailPageViewModel EmailPageViewModel { get; }

    /// <inheritdoc />
    public override OTPPageViewModel OTPPageViewModel { get; }

    /// <inheritdoc />
    public override SmartcardScanPageViewModel SmartcardScanPageViewModel { get; }

    /// <inheritdoc />
    public override LoginOptionsPageViewModel LoginOptionsPageViewModel { get; }

    /// <inheritdoc />
    public override SmartcardPinPageViewModel SmartcardPinPageViewModel { get; }

    /// <inheritdoc />
    public override VerifyPasswordPageViewModel VerifyPasswordPageViewModel { get; }

    /// <inheritdoc />
    public override ChangeADPasswordPageViewModel ChangeADPasswordPageViewModel { get; }

    /// <inheritdoc />
    public override UpdateGateKeeperPasswordPageViewModel UpdateGateKeeperPasswordPageViewModel { get; }

    /// <inheritdoc />
    public override WindowsLoginPageViewModel WindowsLoginPageViewModel { get; }

    /// <inheritdoc />
    public override AdminAccessPageViewModel AdminAccessPageViewModel { get; }

    /// <inheritdoc />
    public override RecoveryCodePageViewModel RecoveryCodePageViewModel { get; }

    /// <inheritdoc />
    public override RegistrationPageViewModel RegistrationPageViewModel { get; }

    /// <inheritdoc />
    public override AccessLockedPageViewModel AccessLockedPageViewModel { get; }

    /// <inheritdoc />
    public override UpdatePinPageViewModel UpdatePinPageViewModel { get; }

    /// <inheritdoc />
    public override SecureKeyExchangeViewModel SecureKeyExchangeViewModel { get; }

    /// <inheritdoc />
    public override RegisterTokenPageViewModel RegisterTokenPageViewModel { get; }

    /// <inheritdoc />
    public override RegisterPhoneAppPageViewModel RegisterPhoneAppPageViewModel { get; }

    /// <inheritdoc />
    public override ResetPinPageViewModel ResetPinPageViewModel { get; }

    /// <summary>
    /// Session ID passed from Credential Provider to the UI.
    /// </summary>
    public int SessionId { get; set; }

    /// <summary>
    /// Usage passed from Credential Provider to the UI.
    /// </summary>
    public LoginScenario Usage { get; set; }

    /// <summary>
    /// OS Architecture passed from Credential Provider to the UI.
    /// </summary>
    public Architecture OSArchitecture { get; set; }

    /// <summary>
    /// If the machine is a remote machine. Passed from Credential Provider to the UI.
    /// </summary>
    public bool IsRemote { get; set; }

    /// <summary>
    /// CredSSP credential mode. Passed from Credential Provider to the UI.
    /// </summary>
    public RdpHandlingMode RdpHandlingMode { get; set; }

    /// <summary>
    /// CredSSP credential if provided by the Windows RDP Client. Passed from Credential Provider to the UI.
    /// </summary>
    public CredSSPCandidate CredSSPCandidate { get; set; }

    /// <summary>
    /// Domain name passed from Credential Provider to the UI.
    /// </summary>
    public string DomainOrWorkgroup { get; set; }

    /// <summary>
    /// OS Version passed from Credential Provider to the UI.
    /// </summary>
    public string OSVersion { get; set; }

    #endregion

    #region Constructor

    /// <inheritdoc />
    public RootViewModel(Window window, ICredentialProviderBridge bridge)
    {
        // Order matters here: bridge callbacks are wired first, session data is copied, the
        // provider is attached, pages are built, and Initialize runs last so the home page exists.
        CPLogHelper.Info("RootViewModel constructor called.");
        _window = window;
        _bridge = bridge;

        // The bridge can report a result from any thread; CheckAccess runs the handler inline on
        // the UI thread, otherwise BeginInvoke queues it there and the returned bool is dropped.
        _bridge.OnLoginResultAction = r =>
        {
            if (_window.Dispatcher.CheckAccess())
                HandleLoginResult(r);
            else
                _window.Dispatcher.BeginInvoke((Action)(() => HandleLoginResult(r)));
        };
        // The Task from HandleConnectUser is discarded; that method catches its own exceptions and
        // only logs the result.
        _bridge.OnConnectUserAction = () => HandleConnectUser();
        // Re-reads the candidate from GKCPData when the bridge signals it, because the copy made
        // below is taken only once.
        _bridge.OnSetCredSSPCandidateAction = () => HandleSetCredSSPCandidate();

        CPLogHelper.Info("RootViewModel bridge initialized.");

        // These values are copied once at construction; later changes in GKCPData are not seen,
        // except the CredSSP candidate refreshed by HandleSetCredSSPCandidate.
        SessionId = bridge.GKCPData.SessionId;
        Usage = bridge.GKCPData.Usage;
        OSArchitecture = bridge.GKCPData.OSArchitecture;
        OSVersion = bridge.GKCPData.OSVersion;
        DomainOrWorkgroup = bridge.GKCPData.DomainOrWorkgroup;
        IsRemote = bridge.GKCPData.IsRemote;
        // Conversion failures are logged inside ConvertBitmapToImageSource and just leave Logo
        // null.
        Logo = ConvertBitmapToImageSource(bridge.GKCPData.Logo);

        RdpHandlingMode = bridge.GKCPData.RdpHandlingMode;
        // A non-null candidate here makes SetHomePageFromLoginTypeAndCredSSPState and
        // CreateValidCredentialsResponse take their remote-desktop paths.
        CredSSPCandidate = bridge.GKCPData.CredSSPCandidate;

        // Subscribe to DataProvider events on every UI instance to avoid stale handlers.
        dataProvider = GateKeeper.CredentialProviderUI.Windows.Services.DataProvider.Instance;
        try
        {
            // Removing before adding keeps the handler attached exactly once even if this instance
            // subscribes again; the provider is a shared singleton, so a second handler would
            // process every status twice.
            // The handler of an earlier, discarded UI instance is detached so it stops processing statuses.
            if (_subscribedInstance != null && _subscribedInstance != this)
                dataProvider.OnClientStatusReceived -= _subscribedInstance.DataProvider_OnClientStatusReceived;
            // Detaching this instance's own handler first makes the add below idempotent, since
            // removing a handler that was never attached has no effect.
            dataProvider.OnClientStatusReceived -= DataProvider_OnClientStatusReceived;
            dataProvider.OnClientStatusReceived += DataProvider_OnClientStatusReceived;
            // Records this instance so the next RootViewModel built can detach this one's handler.
            _subscribedInstance = this;
            CPLogHelper.Info("DataProvider event handlers subscribed.");
        }
        catch (Exception ex)
        {
            // A failure is only logged; construction goes on and background listeners are still
            // started.
            CPLogHelper.Warn($"Error re-subscribing to DataProvider events: {ex}");
        }

        // Start background listeners in DataProvider

        dataProvider.StartBackgroundListeners(_bridge.GKCPData.SessionId);

        // Each page view model receives this root so it can read shared state such as
        // ChosenCredential and trigger navigation.
        ServiceNotRunningPageViewModel = new ServiceNotRunningPageViewModel(this);
        GateKeeperLoginPageViewModel = new GateKeeperLoginPageViewModel(this);
        MultipleCredentialsPageViewModel = new MultipleCredentialsPageViewModel(this);
        SuccessPageViewModel = new SuccessPageViewModel(this);
        EmailPageViewModel = new EmailPageViewModel(this);
        OTPPageViewModel = new OTPPageViewModel(this);
        SmartcardScanPageViewModel = new SmartcardScanPageViewModel(this);
        LoginOptionsPageViewModel = new LoginOptionsPageViewModel(this);
        SmartcardPinPageViewModel = new SmartcardPinPageViewModel(this);
        VerifyPasswordPageViewModel = new VerifyPasswordPageViewModel(this);
        ChangeADPasswordPageViewModel = new ChangeADPasswordPageViewModel(this);
        UpdateGateKeeperPasswordPageViewModel = new UpdateGateKeeperPasswordPageViewModel(this);
        WindowsLoginPageViewModel = new WindowsLoginPageViewModel(this);
        AdminAccessPageViewModel = new AdminAccessPageViewModel(this);
        RecoveryCodePageViewModel = new RecoveryCodePageViewModel(this);
        RegistrationPageViewModel = new RegistrationPageViewModel(this);
        AccessLockedPageViewModel = new AccessLockedPageViewModel(this);
        UpdatePinPageViewModel = new UpdatePinPageViewModel(this);
        SecureKeyExchangeViewModel = new SecureKeyExchangeViewModel(this);
        RegisterTokenPageViewModel = new RegisterTokenPageViewModel(this);
        RegisterPhoneAppPageViewModel = new RegisterPhoneAppPageViewModel(this);
        ResetPinPageViewModel = new ResetPinPageViewModel(this);

        CPLogHelper.Info("RootViewModel pages initialized.");

        // Initialize handler for LSA results
        _lsaResultHandler = new LsaResultHandler(this);
        // Start a timer to poll Caps Lock state every 500 milliseconds
        _capsLockTimer = new System.Threading.Timer(state =>
        {
            // Console.CapsLock reads the current key toggle state; the first read happens
            // immediately because the due time is TimeSpan.Zero.
            bool isCapsLockOn = Console.CapsLock;
            if (IsCapsLockOn != isCapsLockOn)
                IsCapsLockOn = isCapsLockOn;
        }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(500));

        // Called after the timer and handler exist so the first navigation sees fully built pages.
        Initialize();
    }

    #endregion

    #region Public Methods

    /// <inheritdoc />
    public override async void Initialize()
    {
        // The service-not-running page is the starting home; the status handler replaces HomePage
        // once the service reports OK.
        HomePage = LoginPages.ServiceNotRunningPage;
        // The overridden ShowHomePage already clears the three credential properties, so the
        // assignments after it only leave them null.
        ShowHomePage();
        FindCredentialsResponse = null;
        ChosenCredential = null;
        FindUserByEmailResponse = null;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Converts a GDI+ bitmap into a frozen WPF image source.
    /// </summary>
    public static ImageSource ConvertBitmapToImageSource(Bitmap bitmap)
    {
        // A missing bitmap gives a null logo rather than an exception.
        if (bitmap == null)
            return null;

        try
        {
            using (var memory = new MemoryStream())
            {
                // Encoding to PNG in memory lets WPF decode the GDI+ image through BitmapImage.
                bitmap.Save(memory, ImageFormat.Png);
                // Rewinds the stream after the write so BitmapImage reads from the first byte.
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the image stays valid after
                // the using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();
                // Freezing makes the image read-only, so it can be used from threads other than
                // the one that created it.
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }
        catch (Exception ex)
        {
            // Any encode or decode failure is logged and returns null, matching the null-bitmap
            // result.
            CPLogHelper.Error($"Failed to convert Bitmap to ImageSource: {ex}");
            return null;
        }
    }

    public override async void OnNavigatedFrom()
    {
        // Clears the loading indicator when navigating away from this view model.
        ShowLoading = false;
        await Task.CompletedTask;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Resets the credentials related properties to null.
    /// </summary>
    public void ResetCredentials()
    {
        // Called by the ShowHomePage override, so every return to the home page drops the found
        // credentials and the selection.
        FindCredentialsResponse = null;
        ChosenCredential = null;
        FindUserByEmailResponse = null;
    }

    /// <summary>
    /// Disconnects the connected user on the GateKeeper Service, if any.
    /// </summary>
    /// <returns>True if the operation was successful; otherwise, false.</returns>
    public async Task<bool> DisconnectUser()
    {
        try
        {
            // Returns the service's Succeeded flag; an exception is logged and reported as false,
            // so callers see one boolean for both failure kinds.
            Result res = await APICalls.CPDisconnectUser(SessionId);
            CPLogHelper.Info($"DisconnectUser::Result::{res.Succeeded}::ErrorMessage::{res.ErrorMessage}");
            return res.Succeeded;
        }
        catch (Exception ex)
        {
            CPLogHelper.Info("DisconnectUser exception::" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends a status ping to the GateKeeper Service.
    /// </summary>
    private async Task SendStatusPingAndSubscribeToEvents()
    {
        // Sends one ping carrying the session id and whether the scenario is CredUI; the result is
        // only logged and exceptions are swallowed, so the caller continues either way.
        try
        {
            // Send a status ping to the GateKeeper Service.
            Result<CPUpdateResponse> result = await APICalls.CPPing(_bridge.GKCPData.Usage == LoginScenario.CredUI, _bridge.GKCPData.SessionId);
            CPLogHelper.Info($"Status ping: {result.Succeeded}");
        }
        catch (Exception ex)
        {
            CPLogHelper.Info("Status ping: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs for every status the shared provider delivers; a null event becomes Unknown state with
    /// no client status, which leads to the service-not-running branch at the end.
    /// </summary>
    private async void DataProvider_OnClientStatusReceived(object? sender, ClientStatusReceivedEventArgs e)
    {
        // Update observable state from latest data
        ServiceState = e?.ServiceState ?? GateKeeperServiceState.Unknown;
        // Set before any page decision so the checks below read the latest values.
        ClientStatus = e?.ClientStatus;

        // Ordering inside this branch: home page chosen first, then leaving the not-running page,
        // then lock text, then event subscription.
        if (ServiceState == GateKeeperServiceState.OK)
        {
            // Ensure the UI HomePage reflects the latest ClientStatus.
            if (ClientStatus != null)
            {
                // Recomputed on each OK status, so a changed default login type moves the home
                // page without restarting the UI.
                SetHomePageFromLoginTypeAndCredSSPState();
            }

            // If currently showing ServiceNotRunning, continue to subscription flow
            if (CurrentPageViewModel == ServiceNotRunningPageViewModel)
            {
                // The ping is awaited before the not-running page's timer is stopped and the page
                // is left.
                await SendStatusPingAndSubscribeToEvents();

                CPLogHelper.Info($"Service is running, switching to {HomePage}.");
                // Stops the not-running page's own timer once the service is back, before
                // navigating away from it.
                ServiceNotRunningPageViewModel.StopTimer();

                // A status with zero attempts left goes straight to the locked page instead of the
                // home page; a null status goes home.
                if (ClientStatus != null && ClientStatus.AccessLockCountsLeft == 0)
                {
                    ShowAccessLockedPage();
                }
                else
                {
                    ShowHomePage();
                }
            }

            // Update access lock UI if ClientStatus available
            if (ClientStatus != null)
            {
                // With AccessLockCountsLeft = -1 the text is empty; with 3 it reads "Access will
                // be locked after 3 more failed attempt(s)."
                AccessLockText = ClientStatus.AccessLockCountsLeft == -1
                    ? string.Empty
                    : $"Access will be locked after {ClientStatus.AccessLockCountsLeft} more failed attempt(s).";

                // Covers a lock reached while another page is shown; the page check keeps an
                // already locked screen from being navigated again.
                if (ClientStatus.AccessLockCountsLeft == 0 && CurrentPageViewModel != AccessLockedPageViewModel)
                {
                    ShowAccessLockedPage();
                }
            }

            // Requested on every OK status; the non-OK branch below resets the provider's
            // subscription flag when the service goes away.
            await GateKeeper.CredentialProviderUI.Windows.Services.DataProvider.Instance.SubscribeToEventsAsync();
        }

        // If service NOT OK, ensure we show ServiceNotRunning page (when not already shown)
        if (ServiceState != GateKeeperServiceState.OK && CurrentPageViewModel != ServiceNotRunningPageViewModel)
        {
            // Runs for any non-OK state, including Unknown from a null event, but only when the
            // not-running page is not already current.
            CPLogHelper.Info("Service is not running, showing ServiceNotRunningPageViewModel.");
            // Reset before navigating, so the next OK status leads to SubscribeToEventsAsync being
            // called again.
            GateKeeper.CredentialProviderUI.Windows.Services.DataProvider.Instance.ResetSubscriptionFlag();
            ShowServiceNotRunningPage();
        }

        await Task.CompletedTask;
    }

    private void SetHomePageFromLoginTypeAndCredSSPState()
    {
        // A remote session, or a CredSSP candidate with DoNotAffect mode, forces the manual login
        // page whatever the client's default login is.
        if (IsRemote || (CredSSPCandidate != null && RdpHandlingMode == RdpHandlingMode.DoNotAffect))
        {
            // The comparison skips a redundant set when HomePage already holds the value.
            if (HomePage != LoginPages.ManualRegularLogin)
                HomePage = LoginPages.ManualRegularLogin;
        }
        else
        {
            // Default login type determines the home page
            LoginPages defaultPage = ClientStatus?.DefaultLogin switch
            {
                CPLoginType.Windows => LoginPages.ManualRegularLogin,
                CPLoginType.ManualSmartcard => LoginPages.ManualSmartcard,
                _ => LoginPages.GateKeeperLoginPage
            };

            // Windows maps to ManualRegularLogin, ManualSmartcard to ManualSmartcard; any other
            // value, including a null ClientStatus, gives GateKeeperLoginPage.
            if (HomePage != defaultPage)
                HomePage = defaultPage;
        }
    }

    /// <summary>
    /// Requires a non-null ChosenCredential; callers check its CredentialID first, and the service
    /// result is not inspected.
    /// </summary>
    private async Task HandleGateKeeperUserPasswordUpdate()
    {
        ShowToastMessage(new ToastMessage("Updating password in your GateKeeper profile", ToastType.Info, timeout: 2));
        await APICalls.CPUpdateCredential(new CPUpdateCredentialDto
        {
            Credential = ChosenCredential.Credential,
            CredentialID = ChosenCredential.CredentialID,
            CredUI = Usage == LoginScenario.CredUI
        });
    }

    /// <summary>
    /// Handles the login result and submits credentials to CP if valid.
    /// </summary>
    /// <param name="loginResultResponse">Login result response</param>
    private void HandleLsaResult(LoginResultResponse loginResultResponse)
    {
        // Credentials reach the bridge only when the handler returns true; otherwise the handler's
        // own UI response is all that happens.
        if (_lsaResultHandler.Handle(loginResultResponse))
        {
            CPLogHelper.Info("Submitting credentials to CP.");
            SubmitCredentials();
        }
    }

    /// <summary>
    /// Validates the stored credential allowing for Password Updates.
    /// </summary>
    /// <param name="updateGKPassword">Update The GateKeeper Password if needed</param>
    /// <returns>A <see cref="LoginResultResponse"/> object.</returns>
    private async Task<LoginResultResponse> HandleCredentialValidation(bool updateGKPassword = false)
    {
        CPLogHelper.Info("HandleCredentialValidationResult called.");
        // All of user name, domain and password must be non-empty; otherwise it navigates home
        // (clearing the selection) and returns null, which HandleCredentialSubmission treats as a
        // stop.
        if (ChosenCredential == null || ChosenCredential.Credential == null || string.IsNullOrEmpty(ChosenCredential.Credential.UserName) || string.IsNullOrEmpty(ChosenCredential.Credential.Domain) || string.IsNullOrEmpty(ChosenCredential.Credential.Password))
        {
            CPLogHelper.Info("ChosenCredential or ChosenCredential.Credential is null.");
            ShowHomePage(new ToastMessage("Incomplete credential. Please try again.", ToastType.Error, timeout: 2));
            return null;
        }

        // These start values are what get mapped when the call fails, throws or returns no data,
        // so a response is built in every case.
        uint NtStatus = 1, SubStatus = 0;
        LoginResult loginResult;

        try
        {
            Result<CPLsaValidatorResponse> validatorResult = await APICalls.CPLsaValidatePassword(new CPLsaValidatePasswordDto()
            {
                Username = ChosenCredential.Credential.UserName,
                Domain = ChosenCredential.Credential.Domain,
                Password = ChosenCredential.Credential.Password
            });

            // Only a succeeded result with data replaces the start values; a failed result is
            // logged but still mapped from them.
            if (validatorResult.Succeeded && validatorResult.Data != null)
            {
                NtStatus = validatorResult.Data.NtStatus;
                SubStatus = validatorResult.Data.SubStatus;
            }

            CPLogHelper.Info($"APICalls.CPLsaValidatePassword: Succeeded={validatorResult.Succeeded}, " +
                $"NtStatus={validatorResult.Data?.NtStatus}, " +
                $"SubStatus={validatorResult.Data?.SubStatus}, " +
                $"ErrorMessage={validatorResult.ErrorMessage}");
        }
        catch (Exception ex)
        {
            CPLogHelper.Error(ex, "Exception in APICalls.CPLsaValidatePassword");
        }

        // Mapping happens after the try block, so an exception from the service call still yields
        // a complete LoginResultResponse.
        loginResult = GenericHelper.MapCPStatusToLoginResult(NtStatus, SubStatus);

        LoginResultResponse loginResultResponse = new LoginResultResponse
        {
            LoginResult = loginResult,
            NtStatus = NtStatus,
            SubStatus = SubStatus,
            Message = GenericHelper.MapLoginResultToMessage(loginResult),
            Icon = GenericHelper.MapLoginResultToIcon(loginResult)
        };

        // The profile update needs all three: the caller asked for it, the password validated, and
        // the credential has a real id (the Windows-login credential uses Guid.Empty).
        if (updateGKPassword && 
            loginResultResponse.LoginResult == LoginResult.Authentication_Password_Succeeded && 
            ChosenCredential.CredentialID != Guid.Empty)
        {
            await HandleGateKeeperUserPasswordUpdate();
        }
        
        return loginResultResponse;
    }

    private async Task<LoginResultResponse> HandleChangePasswordValidation(string newPassword)
    {
        // Returns null without navigating; HandleChangePasswordSubmission shows the home page and
        // error toast instead.
        if (ChosenCredential == null || ChosenCredential.Credential == null || string.IsNullOrEmpty(ChosenCredential.Credential.UserName) || string.IsNullOrEmpty(ChosenCredential.Credential.Domain) || string.IsNullOrEmpty(ChosenCredential.Credential.Password) || string.IsNullOrEmpty(newPassword))
        {
            CPLogHelper.Info("Incomplete credential for change password.");
            return null;
        }

        // The toast appears before the service call so the user sees progress while it runs.
        ShowToastMessage(new ToastMessage("Updating password in AD/Local Machine", ToastType.Info, timeout: 2));

        LoginResult loginResult;

        uint NtStatus = 1, SubStatus = 0;

        try
        {
            // Sends both the current and new password; the service's status codes are mapped the
            // same way as in validation.
            Result<CPLsaValidatorResponse> validatorResult = await APICalls.CPLsaChangePassword(new CPLsaChangePasswordDto()
            {
                Username = ChosenCredential.Credential.UserName,
                Domain = ChosenCredential.Credential.Domain,
                Password = ChosenCredential.Credential.Password,
                NewPassword = newPassword
            });

            CPLogHelper.Info("APICalls.CPLsaChangePassword: " +
                $"Succeeded={validatorResult.Succeeded}, " +
                $"NtStatus={validatorResult.Data?.NtStatus}, " +
                $"SubStatus={validatorResult.Data?.SubStatus}, " +
                $"ErrorMessage={validatorResult.ErrorMessage}");

            if (validatorResult.Succeeded && validatorResult.Data != null)
            {
                NtStatus = validatorResult.Data.NtStatus;
                SubStatus = validatorResult.Data.SubStatus;
            }
        }
        catch (Exception ex)
        {
            CPLogHelper.Error(ex, "Exception in APICalls.CPLsaChangePassword");
        }

        loginResult = GenericHelper.MapCPStatusToLoginResult(NtStatus, SubStatus);

        LoginResultResponse loginResultResponse = new LoginResultResponse
        {
            LoginResult = loginResult,
            NtStatus = NtStatus,
            SubStatus = SubStatus,
            Message = GenericHelper.MapLoginResultToMessage(loginResult),
            Icon = GenericHelper.MapLoginResultToIcon(loginResult)
        };

        // On success the stored password is replaced so the later SubmitCredentials sends the new
        // one; the GateKeeper profile is updated only for credentials with a real id.
        if (loginResultResponse.LoginResult == LoginResult.Authentication_Password_Succeeded)
        {
            ChosenCredential.Credential.Password = newPassword;
            ShowToastMessage(new ToastMessage { Message = "Password changed successfully.", Timeout = 5, Type = ToastType.Success });

            if (ChosenCredential.CredentialID != Guid.Empty)
                await HandleGateKeeperUserPasswordUpdate();
        }

        return loginResultResponse;
    }

    /// <summary>
    /// Validates and handles the login result.
    /// </summary>
    public async Task HandleCredentialSubmission(bool updateGKPassword = false)
    {
        // Entry point used by pages and by automatic selection; updateGKPassword passes through to
        // validation unchanged.
        CPLogHelper.Info("HandleCredentialValidationResult called.");

        // Handle about authentication validation result
        LoginResultResponse loginResultResponse = await HandleCredentialValidation(updateGKPassword);

        // Null means validation already navigated home with its own toast, so nothing more is done
        // here.
        if (loginResultResponse == null)
        {
            CPLogHelper.Info("Credential validation returned null.");
            return;
        }

        CPLogHelper.Info($"Validation Result: {loginResultResponse.LoginResult}, Message: {loginResultResponse.Message}");
        // Passes the result to LsaResultHandler, which may lead to SubmitCredentials.
        HandleLsaResult(loginResultResponse);
    }
    
    public async Task HandleChangePasswordSubmission(string newPassword)
    {
        CPLogHelper.Info($"HandleChangePasswordValidationAndSubmission::Username={ChosenCredential.Credential.UserName}, Domain={ChosenCredential.Credential.Domain}");
        // Change and validation share the result path, so a successful change also ends in
        // HandleLsaResult.
        LoginResultResponse loginResultResponse = await HandleChangePasswordValidation(newPassword);

        // Null here means incomplete input; unlike validation, the change path navigates home from
        // this method.
        if (loginResultResponse == null)
        {
            ShowHomePage(new ToastMessage("Incomplete credential. Please try again.", ToastType.Error, timeout: 2));
            return;
        }

        CPLogHelper.Info($"Change Password Result: {loginResultResponse.LoginResult}, Message: {loginResultResponse.Message}");
        HandleLsaResult(loginResultResponse);
    }

    /// <summary>
    /// Handles Windows Login credential submission.
    /// </summary>
    /// <param name="username">Windows username</param>
    /// <param name="domain">Windows domain</param>
    /// <param name="password">Windows password</param>
    public async Task HandleWindowsLoginSubmission(string username, string domain, string password)
    {
        // Create a mock credential for Windows login
        CPFindCredentialsResponseCredential mockCredential = new CPFindCredentialsResponseCredential
        {
            Credential = new NetworkCredential(username, password, domain),
            CredentialID = Guid.Empty,
            UserID = Guid.Empty,
            DisplayName = username,
            DeviceID = Guid.Empty,
            IsKiosk = false,
            IsOtp = false,
            DeviceType = DeviceType.WindowsLocalMachine,
            DeviceSecured = false,
            PINExpired = false,
            RequirePassword = false
        };

        // The Guid.Empty ids make HandleConnectUser return early and keep the GateKeeper profile
        // update from running for this credential.
        ChosenCredential = mockCredential;
        // Uses the default updateGKPassword = false, so only LSA validation and submission happen.
        await HandleCredentialSubmission();
    }

    #endregion

    #region ICommand Implementation
    /// <inheritdoc />
    public IAsyncRelayCommand HomePageCommand => new AsyncRelayCommand(obj =>
    {
        // A new command is built on each access of the property; a parameter that is not a
        // ToastMessage becomes null, which shows home without a toast.
        ShowHomePage(obj as ToastMessage);
    });
    #endregion

    /// <inheritdoc />
    public override object CurrentPageViewModel =>
        CurrentPage switch
        {
            LoginPages.ServiceNotRunningPage => ServiceNotRunningPageViewModel,
            LoginPages.GateKeeperLoginPage => GateKeeperLoginPageViewModel,
            LoginPages.SelectCredential => MultipleCredentialsPageViewModel,
            LoginPages.SuccessPage => SuccessPageViewModel,
            LoginPages.ManualRegularLogin => EmailPageViewModel,
            LoginPages.Authentication2FA => OTPPageViewModel,
            LoginPages.ManualSmartcard => SmartcardScanPageViewModel,
            LoginPages.AccessCardOwnerEmailPage => LoginOptionsPageViewModel,
            LoginPages.SmartcardPinPage => SmartcardPinPageViewModel,
            LoginPages.ChangeAzurePasswordPage => VerifyPasswordPageViewModel,
            LoginPages.ChangeADPasswordPage => ChangeADPasswordPageViewModel,
            LoginPages.UpdateGatekeeperPinPage => UpdateGateKeeperPasswordPageViewModel,
            LoginPages.WindowsLogin => WindowsLoginPageViewModel,
            LoginPages.AdminAccessPage => AdminAccessPageViewModel,
            LoginPages.RecoveryCodePage => RecoveryCodePageViewModel,
            LoginPages.RegistrationPage => RegistrationPageViewModel,
            LoginPages.AccessLockedPage => AccessLockedPageViewModel,
            LoginPages.UpdatePinPage => UpdatePinPageViewModel,
            LoginPages.SecureKeyExchangePage => SecureKeyExchangeViewModel,
            LoginPages.RegisterTokenPage => RegisterTokenPageViewModel,
            LoginPages.RegisterPhoneAppPage => RegisterPhoneAppPageViewModel,
            LoginPages.ResetPinPage => ResetPinPageViewModel,
            _ => GateKeeperLoginPageViewModel
        };

    public override void ShowUpdateGateKeeperPasswordPage()
    {
        // Needs both ChosenCredential and ClientStatus set; kiosk credentials are turned back home
        // unless the client status allows updates.
        if (ChosenCredential.IsKiosk &&
            !ClientStatus.AllowKioskPasswordUpdateFromClient)
        {
            CPLogHelper.Info("Kiosk password update is not allowed from client.");
            ShowHomePage(new ToastMessage("Kiosk password update is not allowed. Please contact your administrator.", ToastType.Error, timeout: 2));
        }
        else
            base.ShowUpdateGateKeeperPasswordPage();
    }

    public override void ShowHomePage(ToastMessage? toast = null)
    {
        // Credentials are cleared before navigating, so every home navigation starts with no
        // selection.
        ResetCredentials();
        if(toast != null)
            ShowToastMessage(toast);
        base.ShowHomePage(toast);
    }

    /// <summary>
    /// Submits the chosen credential.
    /// </summary>
    public void SubmitCredentials()
    {
        // Checks run from the outer object inward; each failure navigates home, which also clears
        // the selection.
        if (ChosenCredential == null)
        {
            CPLogHelper.Info("ChosenCredential is null. Cannot submit credentials.");
            ShowHomePage(new ToastMessage("No credential selected. Please try again.", ToastType.Error, timeout: 2));
            return;
        }

        if (ChosenCredential.Credential == null)
        {
            CPLogHelper.Info("ChosenCredential.Credential is null. Cannot submit credentials.");
            ShowHomePage(new ToastMessage("No credential selected. Please try again.", ToastType.Error, timeout: 2));
            return;
        }

        string username = ChosenCredential.Credential.UserName;
        string domain = ChosenCredential.Credential.Domain;
        string password = ChosenCredential.Credential.Password;

        // All three values must be non-empty before anything is sent to the bridge.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(password))
        {
            CPLogHelper.Info("Username, domain, or password is empty. Cannot submit credentials.");
            ShowHomePage(new ToastMessage("Username, domain, or password cannot be empty.", ToastType.Error, timeout: 2));
            return;
        }

        try
        {
            CPLogHelper.Info($"Submitting credentials for: {ChosenCredential.DisplayName}");
            // Hands the credential to the credential provider; any exception is logged and shown
            // as an error toast on the home page.
            _bridge.SubmitCredentials(username, domain, password);
        }
        catch (Exception ex)
        {
            CPLogHelper.Info("Error submitting credentials: " + ex.Message);
            ShowHomePage(new ToastMessage("Error submitting credentials: " + ex.Message, ToastType.Error, timeout: 2));
        }
    }

    /// <summary>
    /// Handles login result from the credential provider and shows UI accordingly.
    /// Returns true to indicate the result was handled.
    /// </summary>
    public bool HandleLoginResult(LoginResultResponse loginResultResponse)
    {
        // Returns true in every case, even when the handler throws; the handler's own boolean is
        // ignored here, unlike in HandleLsaResult.
        try
        {
            CPLogHelper.Info($"HandleLoginResult::Result={loginResultResponse.LoginResult}::Message={loginResultResponse.Message}::Icon={loginResultResponse.Icon}");

            _lsaResultHandler.Handle(loginResultResponse);
        }
        catch (Exception ex)
        {
            CPLogHelper.Info("HandleLoginResult error: " + ex.Message);
        }
        return true;
    }

    /// <summary>
    /// Sets the CredSSP Candidate when notified by GK Core.
    /// </summary>
    public void HandleSetCredSSPCandidate()
    {
        // Reads the current candidate from GKCPData, overwriting the copy taken in the
        // constructor; a null candidate is logged and left null.
        CredSSPCandidate = _bridge.GKCPData.CredSSPCandidate;

        if (CredSSPCandidate == null)
        {
            CPLogHelper.Info("CredSSPCandidate is null in HandleSetCredSSPCandidate.");
            return;
        }

        CPLogHelper.Info($"CredSSP Candidate set: Username={CredSSPCandidate.UserName}, Domain={CredSSPCandidate.Domain}, RdpHandlingMode={RdpHandlingMode}");
    }

    /// <summary>
    /// Informs GK Core of the user selection.
    /// </summary>
    public async Task HandleConnectUser()
    {
        // A missing selection or an empty user id, as with the Windows-login credential, skips the
        // service call.
        if (ChosenCredential == null || ChosenCredential.UserID == Guid.Empty)
        {
            CPLogHelper.Info("ConnectUser with empty ChosenCredential.UserID.");
            return;
        }

        try
        {
            // IsLogin is true for every scenario except CredUI; the other fields come from the
            // chosen credential.
            CPConnectCredentialDto dto = new CPConnectCredentialDto
            {
                CredentialID = ChosenCredential.CredentialID,
                DeviceID = ChosenCredential.DeviceID,
                UserID = ChosenCredential.UserID,
                IsOtp = ChosenCredential.IsOtp,
                IsLogin = _bridge.GKCPData.Usage != LoginScenario.CredUI
            };

            Result res = await APICalls.CPConnectUser(dto);
            CPLogHelper.Info($"ConnectUser::Result::{res.Succeeded}::IsOtp::{ChosenCredential.IsOtp}");
        }
        catch (Exception ex)
        {
            CPLogHelper.Info("ConnectUser exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Handles the response from the GateKeeper Service's Find Credentials API,
    /// Displays the results to the user and handles navigation accordingly.
    /// </summary>
    /// <param name="response"><see cref="CPFindCredentialsResponse"/> object received from the GateKeeper service.</param>
    /// <param name="isBLEBackground">Flag to indicate the response is received in the background and not from the user.</param>
    public async Task RespondToFindCredentialsResponse(CPFindCredentialsResponse response, bool isBLEBackground = false)
    {
        // The response must be non-null because the switch reads ResponseCode first;
        // isBLEBackground silences several error toasts but not all of them.
        switch (response.ResponseCode)
        {
            case LoginResponseCode.Success:
                await CreateValidCredentialsResponse(response);
                break;

            case LoginResponseCode.FailedToGetCryptoKey:
                // Background lookups are silent for this code; a user-started lookup shows the
                // service message or the fallback text.
                if (!isBLEBackground)
                    ShowToastMessage(new ToastMessage(response?.Message ?? "Bluetooth is not available. Please ensure Bluetooth is enabled and try again.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.DeviceNotInRange:
                if (!isBLEBackground)
                    ShowToastMessage(new ToastMessage(response?.Message ?? "Device not in range. Please bring your device closer.", ToastType.Error, timeout: 5));
                break;

            case LoginResponseCode.DeviceNotFound:
                // Both entry pages are reset even for background lookups; only the toast depends
                // on the flag.
                GateKeeperLoginPageViewModel.Reset();
                SmartcardPinPageViewModel.Reset();

                if (!isBLEBackground)
                {
                    ShowToastMessage(new ToastMessage(response?.Message ?? "Device not found or is not in range.", ToastType.Error, timeout: 5));
                }

                break;

            case LoginResponseCode.InvalidBluetoothPin:
                GateKeeperLoginPageViewModel.Reset();
                SmartcardPinPageViewModel.Reset();
                if (!isBLEBackground)
                    ShowToastMessage(new ToastMessage(response?.Message ?? "Invalid PIN  or device not found.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.PINRequired:
                // Stored so the PIN page can continue from this response after navigating.
                FindCredentialsResponse = response;
                ShowSmartcardPinPage();
                break;
            case LoginResponseCode.InvalidSmartCard:
                // Shown even for background lookups, unlike the Bluetooth codes above.
                ShowToastMessage(new ToastMessage(response?.Message ?? "Invalid Smartcard or unauthorized user.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.PINExpired:
            case LoginResponseCode.AutomaticLoginNotAllowed:
                ShowHomePage(new ToastMessage(response?.Message ?? "Automatic login is not allowed here or user is not connected.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.PcClientConflict:
                ShowHomePage(new ToastMessage(response?.Message ?? "A different device is currently active.", ToastType.Error, timeout: 5));
                break;

            case LoginResponseCode.NoCredentialFound:
                if (!isBLEBackground)
                    ShowHomePage(new ToastMessage(response?.Message ?? "No valid credentials found.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.LoginDisabled:
                if (!isBLEBackground)
                    ShowHomePage(new ToastMessage(response?.Message ?? "GateKeeper login is disabled.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.IncorrectOTP:
                // Clears the entered code and stays on the OTP page with an error toast.
                OTPPageViewModel.ResetOtp();
                ShowToastMessage(new ToastMessage(response?.Message ?? "The OTP code entered is invalid. Please try again.", ToastType.Error, timeout: 5));
                break;
            case LoginResponseCode.AccessLocked:
                if (!isBLEBackground)
                    ShowHomePage(new ToastMessage(response?.Message ?? "Access is locked due to multiple failed attempts.", ToastType.Error, timeout: 5));
                break;
            case  LoginResponseCode.TimedOut:
                // Goes home whether or not the lookup ran in the background.
                ShowHomePage(new ToastMessage(response?.Message ?? "Automatic login timed out.", ToastType.Error, timeout: 5));
                break;
            default:
                // Unrecognized codes are logged; only user-started lookups navigate home with a
                // generic error.
                CPLogHelper.Info($"Unknown response code: {response.ResponseCode}");
                if (!isBLEBackground)
                    ShowHomePage(new ToastMessage("Unknown error occurred", ToastType.Error,timeout:5));
                break;
        }
    }

    /// <summary>
    /// Creates a valid credentials response based on the provided response object and sets appropriate properties/UI page accordingly.
    /// </summary>
    /// <param name="response">The valid response object containing credentials.</param>
    private async Task CreateValidCredentialsResponse(CPFindCredentialsResponse response)
    {
        CPFindCredentialsResponse found = response;
        // Credentials must be non-null; its Count drives every branch below.
        CPLogHelper.Info($"Found {found.Credentials.Count} credentials for the provided PIN.");

        // Update the root view model with the found response and chosen credential
        FindCredentialsResponse = found;
        // Any earlier selection is cleared so a stale credential cannot be submitted for this new
        // response.
        ChosenCredential = null;

        // If CredSSPCandidate is set, automatically select the matching credential without user interaction
        if (CredSSPCandidate != null)
        {
            // With a candidate present, selection is automatic; an empty list clears the candidate
            // here and in the bridge, then falls back to regular login.
            if (response.Credentials.Count == 0)
            {
                CPLogHelper.Warn("CredSSPCandidate is set but no credentials found.");
                CredSSPCandidate = null;
                if (_bridge != null)
                    _bridge.ClearCredSSPCandidate();

                ShowHomePage(new ToastMessage("The account sent by Remote Desktop does not match any credential in your GateKeeper profile. Switching to regular login.", ToastType.Error, timeout: 5));
            }
            else
            {
                // The first credential wins whose user name equals the candidate's ignoring case
                // and whose domain IsDomainEquivalent accepts; "Alice" matches "alice" when the
                // domains are equivalent.
                var match = response.Credentials.FirstOrDefault(c =>
                    string.Equals(c.Credential.UserName, CredSSPCandidate.UserName, StringComparison.OrdinalIgnoreCase) &&
                    GenericHelper.IsDomainEquivalent(c.Credential.Domain, CredSSPCandidate.Domain));

                if (match != null)
                {
                    CPLogHelper.Info($"CredSSPCandidate matched: {CredSSPCandidate.UserName}@{CredSSPCandidate.Domain}");
                    ChosenCredential = match;
                    // Submitted with updateGKPassword = false, so no profile password update
                    // happens here.
                    await HandleCredentialSubmission(false);
                }
                else
                {
                    CPLogHelper.Warn("CredSSPCandidate did not match any GateKeeper credentials.");
                    // Clearing the candidate in both places keeps a later lookup from trying the
                    // same remote-desktop account again.
                    CredSSPCandidate = null;
                    if (_bridge != null)
                        _bridge.ClearCredSSPCandidate();

                    ShowHomePage(new ToastMessage("The account sent by Remote Desktop does not match any credential in your GateKeeper profile. Switching to regular login.", ToastType.Error, timeout: 5));
                }
            }
            // Returning here means the candidate path never reaches manual selection below.
            return;
        }

        // Zero credentials go home with an error, one is chosen directly, and two or more open the
        // selection page.
        if (response.Credentials.Count == 0)
        {
            CPLogHelper.Info("No credentials found after successful response.");
            ShowHomePage(new ToastMessage("No credentials found.", ToastType.Error, timeout: 5));
        }
        else if (response.Credentials.Count == 1)
        {
            // A single result goes through the same checks as a user's pick from the selection
            // page.
            await SetChosenCredential(response.Credentials.First());
        }
        else
        {
            CPLogHelper.Info("Multiple credentials found, navigating to the selection page.");
            ShowMultipleCredentialsPage();
        }
    }

    /// <summary>
    /// Sets the chosen credential based on its properties and the client status.
    /// </summary>
    /// <param name="chosenCredential">We are setting the value of the ChosenCredential property with the provided chosenCredential object.</param>
    /// <param name="keepSame">Whether the current value of the ChosenCredential property is kept instead of the provided one.</param>
    public async Task SetChosenCredential(CPFindCredentialsResponseCredential chosenCredential, bool keepSame = false)
    {
        // With keepSame the current ChosenCredential is re-checked instead of being replaced, so
        // it must already be set.
        if (!keepSame)
            ChosenCredential = chosenCredential;

        // Checks run in priority order: expired PIN, then secure key exchange, then password
        // verification, then a missing password, else direct submission.
        if (ChosenCredential.PINExpired)
        {
            ShowUpdatePinPage();
        }
        else if (!ChosenCredential.DeviceSecured
            && ChosenCredential.DeviceType == DeviceType.GateKeeperApp
            && ClientStatus.AllowSecureKeyExchange)
        {
            // Chosen only for an unsecured GateKeeperApp device when the client status allows key
            // exchange; ClientStatus must be non-null to reach that check.
            ShowSecureKeyExchangePage();
        }
        else if (ChosenCredential.RequirePassword)
        {
            ShowVerifyPasswordPage();
        }
        else if (ChosenCredential != null && ChosenCredential.Credential != null
            && !string.IsNullOrEmpty(ChosenCredential.Credential.UserName)
            && !string.IsNullOrEmpty(ChosenCredential.Credential.Domain)
            && string.IsNullOrEmpty(ChosenCredential.Credential.Password))
        {
            // A credential with user name and domain but no stored password goes to the page for
            // updating the GateKeeper password.
            ShowUpdateGateKeeperPasswordPage();
        }
        else
        {
            // Everything else goes straight to validation without a profile password update.
            await HandleCredentialSubmission();
        }
    }

    /// <summary>
    /// Try to mark quick-unlock as attempted exactly once.
    /// </summary>
    public bool TryMarkQuickUnlockAttempted()
    {
        // Exchange returns the previous value: the first caller sees 0 and gets true, every later
        // caller sees 1 and gets false, even across threads.
        return Interlocked.Exchange(ref _quickUnlockAttempted, 1) == 0;
    }
}
