/*
 * Builds the PIN login tile and, in logon and unlock scenarios, runs a polling loop that asks
 * APICalls for credentials every SCAN_INTERVAL and moves to the next page once a match comes back.
 * The field _cts is shared by the start, stop and OnLogin paths, so only the newest loop keeps
 * running and a PIN submission halts polling before its own foreground lookup. GetControls must
 * run before OnSelected, OnAdvise or PinLogin, because those read the control fields it assigns.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    using GateKeeper.Common;
    using GateKeeper.DataService.Windows;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// GateKeeperLogin.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class GateKeeperLoginPage : CredentialPage
    {
        #region -- Fields --

        /// <summary>
        /// Holds the typed PIN that PinLogin reads; it is cleared after every lookup, whether or
        /// not it succeeds.
        /// </summary>
        PasswordTextControl pinControl;
        SmallTextControl titleControl;
        SmallTextControl messageControl;
        SmallTextControl statusTextControl;
        SmallTextControl lockoutTextControl;
        /// <summary>
        /// This is the token source of the current polling loop and is replaced on each start. Stop
        /// cancels it but leaves it assigned, so a repeated Cancel on an already cancelled source
        /// does nothing.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// This is the pause between polls; with 500, one loop sends at most about two requests per
        /// second plus request time.
        /// </summary>
        const int SCAN_INTERVAL = 500; // ms

        #endregion

        #region -- Constructors --

        /// <summary>
        /// Initializes a new instance of the <see cref="GateKeeperLoginPage"/> class.
        /// </summary>
        public GateKeeperLoginPage(GKCP provider) : base(provider)
        {

        }

        #endregion

        #region -- Methods --

        /// <summary>
        /// Gets the controls.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<CredentialControl> GetControls()
        {
            titleControl = new SmallTextControl(this, "GATEKEEPER LOGIN");
            messageControl = new SmallTextControl(this, "Enter your GateKeeper PIN to login.");

            // Any exception thrown while reading the client status leaves the PIN wording in
            // place.
            try
            {
                if (Provider.ClientStatus.ActiveLoginMethod == LoginMethod.BLUETOOTH)
                {
                    // These fresh instances replace the defaults before the list is built, so the
                    // Bluetooth wording is the only one shown.
                    titleControl = new SmallTextControl(this, "TOUCH TO LOGIN");
                    messageControl = new SmallTextControl(this, "Touch your token to the sensor to login.");
                }
            }
            catch (Exception)
            {
                // Pass
            }

            // Pin Control.
            pinControl = new PasswordTextControl(this, "", "GATEKEEPER PIN", true);

            CommandLinkControl signInOptionsLink = new CommandLinkControl(this, "Sign-in options");

            
            signInOptionsLink.Clicked += (e, m) =>
            {
                // Clicking the link replaces this page with the options page for the same
                // provider.
                this.ChangePage(new LoginOptionsPage(Provider));
            };

            statusTextControl = new SmallTextControl(this, Provider.StatusText);
            lockoutTextControl = new SmallTextControl(this, Provider.LockoutText);

            // The list order is the order in which the controls are handed to the base page.
            // IconControl and TitleControl come from CredentialPage and are separate from the
            // lowercase titleControl field.
            var controlList = new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                titleControl,
                messageControl,
                pinControl,
                statusTextControl,
                signInOptionsLink,
                lockoutTextControl,
                new SubmitButtonControl(this, pinControl),
            };

            // Each call creates new controls, so the fields always point at the latest set.
            return controlList;
        }

        /// <summary>
        /// Gets the type of the page.
        /// </summary>
        /// <returns></returns>
        public override GateKeeper.CredentialProvider.Windows.LoginPages GetPageInfo()
        {
            return LoginPages.GATEKEEPER_LOGIN_PAGE;
        }

        public override void OnSelected()
        {
            if (Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                titleControl.Text = "GATEKEEPER LOGIN";
                
                // Under CredUI, the checks run in order: first connection, then device type, and
                // only then the user name. For example, a connected user whose device is not one
                // of the four HID types sees "User not connected via Bluetooth token".
                if (! Provider.ClientStatus.UserConnected)
                {
                    messageControl.Text = "GateKeeper user not connected";
                    
                }
                else if (! (new List<DeviceType> { DeviceType.HID, DeviceType.HID_SET2, DeviceType.HID_COIL, DeviceType.HID_LINEAR }).Contains(Provider.ClientStatus.DeviceType))
                {
                    messageControl.Text = "User not connected via Bluetooth token";
                    
                }
                else
                {
                    messageControl.Text = Provider.ClientStatus.UserName;
                }
            }

            // Only logon and unlock start polling; other scenarios depend on the PIN being
            // submitted.
            if (Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON ||
                Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
            {
                StartBackgroundLoginTask();
            }

            base.OnSelected();
        }

        public override LoginStructure OnLogin()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));

            // Cancelling here keeps the background loop from changing page while the foreground
            // PIN lookup runs. A request in flight sees the cancel through its token.
            if (_cts != null)
            {
                _cts.Cancel();
            }

            return PinLogin();
                   
        }
        
        public override void OnDeselected()
        {
            // Polling stops when the tile loses selection.
            StopBackgroundLoginTask();

            base.OnDeselected();
        }

        public override void OnAdvise()
        {
            // Refreshes both texts from the provider, which may have changed them since
            // GetControls.
            statusTextControl.Text = Provider.StatusText;
            lockoutTextControl.Text = Provider.LockoutText;

            base.OnAdvise();
        }

        public override void OnUnadvise()
        {
            StopBackgroundLoginTask();

            base.OnUnadvise();
        }

        /// <summary>
        /// Sends a foreground request with the typed PIN and blocks until it completes. Under
        /// CredUI it first rejects a disconnected user or a non-HID device locally without any
        /// call. An empty LoginStructure is returned when the call fails or has no data.
        /// </summary>
        private LoginStructure PinLogin()
        {
            CPBluetoothLoginDto dto = new CPBluetoothLoginDto();

            dto.Background = false;
            dto.CredUI = Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI;
            dto.Pin = pinControl.Text;

            if (dto.CredUI)
            {
                // Do validation locally first
                if (!Provider.ClientStatus.UserConnected)
                {
                    var errorStructure = new LoginStructure();

                    errorStructure.StatusInfo = new StatusInfo()
                    {
                        Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "GateKeeper user is not currently connected"
                    };

                    return errorStructure;
                }
            
                // This is the same four HID types as in OnSelected; the two lists must be kept in
                // step.
                if (! (new List<DeviceType> { DeviceType.HID, DeviceType.HID_SET2, DeviceType.HID_COIL, DeviceType.HID_LINEAR }).Contains(Provider.ClientStatus.DeviceType))
                {
                    var errorStructure = new LoginStructure();

                    errorStructure.StatusInfo = new StatusInfo()
                    {
                        Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "A different login method or device is currently active"
                    };

                    return errorStructure;
                }
            }

            // Result blocks the calling thread until the request finishes, and unlike the polling
            // loop no cancellation token is passed.
            Result<CPFindCredentialsResponse> findCredentialsResult = APICalls.CPFindCredentialsBluetooth(
                    dto, 
                    Provider.SessionId).Result;

            if (findCredentialsResult.Succeeded && findCredentialsResult.Data != null)
            {
                CPFindCredentialsResponse findCredentialsReponse = findCredentialsResult.Data;

                // The PIN is cleared before the response is mapped, so it does not stay in the
                // control after a lookup.
                pinControl.Text = string.Empty;

                Serilog.Log.Information(LogMethodCall.MethodCall($"findCredentialsReponse.ResponseCode={findCredentialsReponse.ResponseCode}"));

                return CreateLoginStructureBasedOnResponseCode(findCredentialsReponse);
            }

            pinControl.Text = string.Empty;

            return new LoginStructure();
        }

        private void StartBackgroundLoginTask()
        {
            Serilog.Log.Information("GateKeeperLoginPage::StartBackgroundLoginTask");

            if (_cts != null)
            {
                _cts.Cancel();
            }

            _cts = new CancellationTokenSource();
            // The lambda captures this local copy, so the loop watches its own source even after a
            // later start replaces _cts. Calling Cancel on the old source ends the old loop at its
            // next check.
            CancellationTokenSource cts = _cts;

            Task.Run(async () =>
            {
                // The request is built once and reused on every poll; Background is true and Pin
                // is empty.
                CPBluetoothLoginDto dto = new CPBluetoothLoginDto()
                {
                    Background = true,
                    CredUI = Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                    Pin = string.Empty
                };

                while (!cts.IsCancellationRequested)
                {
                    // Passing the token lets a cancel end a request that is still in flight.
                    Result<CPFindCredentialsResponse> findCredentialsResult = await APICalls.CPFindCredentialsBluetooth(dto, Provider.SessionId, cts.Token);

                    if (findCredentialsResult.Succeeded && findCredentialsResult.Data != null)
                    {
                        CPFindCredentialsResponse findCredentialsReponse = findCredentialsResult.Data;

                        // Cancellation is checked again after the await, so a response that
                        // arrives after a stop or a PIN submission does not change the page.
                        if (findCredentialsReponse.ResponseCode == LoginResponseCode.SUCCESS && !cts.IsCancellationRequested)
                        {
                            // Success. We want to attempt to login.
                            if (findCredentialsReponse.Credentials.Count == 1)
                            {
                                // With exactly one credential, it becomes the provider's choice,
                                // and RequirePassword decides between the password page and a
                                // direct login attempt.
                                Provider.ChosenCredential = findCredentialsReponse.Credentials.FirstOrDefault();

                                if (Provider.ChosenCredential.RequirePassword)
                                {
                                    StopBackgroundLoginTask();

                                    this.ChangePage(new VerifyPasswordPage(this.Provider));
                                    break;
                                }
                                else
                                {
                                    StopBackgroundLoginTask();

                                    this.ChangePage(new AttemptToLoginPage(this.Provider));
                                    break;
                                }
                            }
                            else if (findCredentialsResult.Data.Credentials.Count > 1)
                            {
                                // With several credentials the user picks one on the next page.
                                // With zero, no branch matches and the loop sleeps and polls
                                // again.
                                StopBackgroundLoginTask();

                                // Couldn't find single credentials to use. Get user to use
                                // MultipleCredentials page to decide.
                                this.ChangePage(new MultipleCredentialsPage(this.Provider, findCredentialsReponse.Credentials));
                                break;
                            }
                        }
                    }

                    // A cancel that arrives during this pause is only noticed after it ends, up to
                    // 500 ms later.
                    Thread.Sleep(SCAN_INTERVAL);
                }
            });
        }

        private void StopBackgroundLoginTask()
        {
            Serilog.Log.Information("GateKeeperLoginPage::StopBackgroundLoginTask");

            // Stop only cancels; it leaves _cts set, and a later start replaces it.
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }

        #endregion
    }
}
