using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.DataService.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
	/// <summary>
	/// With no generated class interface, COM callers reach this page only through the interfaces
	/// it implements.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	public sealed class GateKeeperLoginPage : CredentialPage
    {
		private PasswordTextControl pinControl;
		private SmallTextControl titleControl;
		private SmallTextControl messageControl;
		private SmallTextControl statusTextControl;
		private SmallTextControl lockoutTextControl;

		private CancellationTokenSource _cts;
		/// <summary>
		/// Each event handler has its own guard, so only one touch login and one quick unlock can
		/// run at a time. The two guards are independent of each other.
		/// </summary>
		private bool _isQuickUnlockSubmitting;
		private bool _isTouchTokenSubmitting;

		/// <summary>
		/// Stays Pin until OnAdvise copies the value from ClientStatus. The event handlers read
		/// this field, not ClientStatus.
		/// </summary>
		private LoginMethod _activeLoginMethod = LoginMethod.Pin;

		public GateKeeperLoginPage(IGKCPContext context) : base(context)
		{
			
		}

        /// <summary>
        /// Rebuilds every control and reassigns the fields on each call, so OnAdvise updates
        /// whichever controls were created last. The list order is the display order.
        /// </summary>
        public override IEnumerable<CredentialControl> GetControls()
        {
            titleControl = new SmallTextControl(this, "GATEKEEPER LOGIN");
            messageControl = new SmallTextControl(this, "Enter your GateKeeper PIN to login.");

			// If reading ClientStatus throws, the PIN wording stays.
			try
			{
				if (ClientStatus.ActiveLoginMethod == LoginMethod.Touch)
				{
					titleControl = new SmallTextControl(this, "TOUCH TO LOGIN");
					messageControl = new SmallTextControl(this, "Touch your token to the sensor to login.");
				}
			}
			catch (Exception)
			{
				// Ignore.
			}			

            // The submit button and PinLogin both use this same instance, so it has to exist
            // before the button is built.
            pinControl = new PasswordTextControl(this, "", "GATEKEEPER PIN", true);
            statusTextControl = new SmallTextControl(this, StatusText);
            lockoutTextControl = new SmallTextControl(this, LockoutText);

			return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                titleControl,
                messageControl,
                pinControl,
                statusTextControl,
                SigninOptionsControl,
                lockoutTextControl,
                new SubmitButtonControl(this, pinControl)
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.LoginPage;
		}

		public override void OnSelected()
		{
			base.OnSelected();
		}

		/// <summary>
		/// Every submit takes the PIN path, even when the active method is Touch.
		/// </summary>
		public override LoginStructure OnLogin()
        {
			CPLogHelper.Info("");

			return PinLogin();
		}		
		
		public override void OnDeselected()
		{
			base.OnDeselected();
		}
		
        /// <summary>
        /// Text and login method are refreshed before subscribing, so a handler that fires right
        /// away sees the current method. Each call needs a matching OnUnadvise, or every event runs
        /// the handlers once more per extra subscription.
        /// </summary>
        public override void OnAdvise()
		{
			statusTextControl.Text = StatusText;
			lockoutTextControl.Text = LockoutText;

			// Load the current active login method from the client status and store it in this view model.
			_activeLoginMethod = ClientStatus.ActiveLoginMethod;

			CPLogHelper.Info("Added event handlers for TokenTouched and QuickUnlockDeviceAvailable");
			// Subscribe to the TokenTouch and QuickUnlockDevice events to respond to custom token and quick unlock device events.
			EventsDispatcher.TokenTouched += OnTokenTouched;
			EventsDispatcher.QuickUnlockDeviceAvailable += OnQuickUnlockDeviceAvailable;

			base.OnAdvise();
		}

		public override void OnUnadvise()
		{
			// Unsubscribe from the TokenTouch and QuickUnlockDevice events.
			EventsDispatcher.TokenTouched -= OnTokenTouched;
			EventsDispatcher.QuickUnlockDeviceAvailable -= OnQuickUnlockDeviceAvailable;

			CPLogHelper.Info("Removed event handlers for TokenTouched and QuickUnlockDeviceAvailable");

			base.OnUnadvise();
		}

		/// <summary>
		/// Blocks the calling thread while the backend looks up accounts for the typed PIN. The PIN
		/// is cleared on both success and failure, so a retry starts empty.
		/// </summary>
		private LoginStructure PinLogin()
		{
			var findCredentialsBluetoothDto = new CPBluetoothLoginDto
			{
				Background = false,
				CredUI = this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
				Pin = pinControl.Text
			};

			var findCredentialsResult =
				AsyncHelper.RunSync(() => APICalls.CPFindCredentialsBluetooth(findCredentialsBluetoothDto, SessionId));

			if (findCredentialsResult.Succeeded && findCredentialsResult.Data != null)
			{
				var findCredentialsReponse = findCredentialsResult.Data;
				pinControl.Text = string.Empty;

				CPLogHelper.Info($"findCredentialsReponse.ResponseCode={findCredentialsReponse.ResponseCode}");
				// The response code alone picks the next page or outcome.
				return LoginStructureHelper.CreateLoginStructureBasedOnResponseCode(Context, findCredentialsReponse);
			}
			else
			{
				pinControl.Text = string.Empty;
			}

			// An empty structure is returned when the call failed or returned no data.
			return new LoginStructure();
		}

		// TokenTouch Event Handling Method
		private void OnTokenTouched(Result<string> touchedTokenResult)
		{
			CPLogHelper.Info("TokenTouched event received in GateKeeperLoginPageViewModel.");
			// The user activated the token while credui is active. We want this to be ignored and not send any call.
			if (this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
			{
				CPLogHelper.Info("CredUI. Ignoring TokenTouched event.");
				return;
			}

			// A token was touched but the login method isn't touch so this is a quick unlock device, so ignore it.
			if (_activeLoginMethod != LoginMethod.Touch)
			{
				CPLogHelper.Info("ActiveLoginMethod is not Touch. Ignoring TokenTouched event.");
				return;
			}

			// Null or failed result, so ignore it.
			if (touchedTokenResult == null || !touchedTokenResult.Succeeded || touchedTokenResult.Data == null)
			{
				CPLogHelper.Info("Invalid token touched result.");
				return;
			}

			// If this view model is already processing a touch event, ignore subsequent events.
			// This can happen if the user quickly removes and reapplies the token.
			if (_isTouchTokenSubmitting)
			{
				CPLogHelper.Info("Already processing a token touch. Ignoring subsequent event.");
				return;
			}

			CPLogHelper.Info("Proceeding with token touch login attempt.");

			// Set the flag to indicate processing is in progress.
			_isTouchTokenSubmitting = true;

			var dto = new CPBluetoothLoginDto
			{
				CredUI = Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
				TouchedDeviceId = touchedTokenResult.Data
			};

			try
			{
				// Runs synchronously on the event's thread. Errors are logged and swallowed, so
				// the page stays where it is.
				var resultFromTouch = AsyncHelper.RunSync(() =>
					APICalls.CPFindCredentialsBluetoothTouchLogin(dto, SessionId));
				CPLogHelper.Info($"CPFindCredentialsBluetoothTouchLogin API call completed. Result={resultFromTouch.Succeeded} StatusCode={resultFromTouch.StatusCode}");

				HandleTouchAndQuickReturnCredentialResponse(resultFromTouch.Data);
			}
			catch (TaskCanceledException)
			{
				CPLogHelper.Warn("OnTokenTouched canceled.");
			}
			catch (Exception e)
			{
				CPLogHelper.Error($"Error in OnTokenTouched: {e}");
			}
			finally
			{
				// Reset the flag to indicate processing is complete.
				_isTouchTokenSubmitting = false;
			}
		}

		// Quick Unlock Token Event Handling Method
		private void OnQuickUnlockDeviceAvailable(Result<QuickUnlockObject> quickUnlockDeviceResult)
		{
			CPLogHelper.Info("QuickUnlockDeviceAvailable event received in GateKeeperLoginPageViewModel.");
			// The user activated the token and we're in Credui. We want this to be ignored and not send any call.
			if (this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
			{
				CPLogHelper.Info("CredUI. Ignoring QuickUnlockDeviceAvailable event");
				return;
			}

			// A token was touched but the login method isn't pin so this is a token touch device, so ignore it.
			if (_activeLoginMethod != LoginMethod.Pin)
			{
				CPLogHelper.Info("ActiveLoginMethod is not Pin. Ignoring QuickUnlockDeviceAvailable event.");
				return;
			}

			// Null or failed result, so ignore it.
			if (quickUnlockDeviceResult == null || !quickUnlockDeviceResult.Succeeded || quickUnlockDeviceResult.Data == null)
			{
				CPLogHelper.Info("Invalid QuickUnlock device result.");
				return;
			}

			// If this view model is already processing a quick unlock event, ignore subsequent events.
			if (_isQuickUnlockSubmitting)
			{
				CPLogHelper.Info("Already processing a QuickUnlock device. Ignoring subsequent event.");
				return;
			}

			// If the user has already attempted a quick unlock, ignore subsequent events.
			if (Context.AttemptedQuickUnlock)
			{
				CPLogHelper.Info("QuickUnlock already attempted for this device. Ignoring subsequent event.");
				return;
			}

			// Marked before the call, so a failed or throwing attempt is never retried on this
			// context.
			Context.AttemptedQuickUnlock = true;
			CPLogHelper.Info("Proceeding with QuickUnlock attempt.");

			// Set the flag to indicate processing is in progress.
			_isQuickUnlockSubmitting = true;

			var dto = new CPBluetoothLoginDto
			{
				CredUI = Usage == CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
				QuickUnlockDeviceId = quickUnlockDeviceResult.Data.DeviceIdentifier
			};

			try
			{
				var resultFromQuickUnlock = AsyncHelper.RunSync(() => 
					APICalls.CPFindCredentialsBluetoothQuickReturnLogin(dto, SessionId));
				CPLogHelper.Info($"CPFindCredentialsBluetoothQuickReturnLogin API call completed. Result={resultFromQuickUnlock.Succeeded} StatusCode={resultFromQuickUnlock.StatusCode}");

				HandleTouchAndQuickReturnCredentialResponse(resultFromQuickUnlock.Data);
			}
			catch (TaskCanceledException)
			{
				CPLogHelper.Warn("OnQuickUnlockDeviceAvailable canceled.");
			}
			catch (Exception e)
			{
				CPLogHelper.Error($"Error in OnQuickUnlockDeviceAvailable: {e}");
			}
			finally
			{
				// Reset the flag to indicate processing is complete.
				_isQuickUnlockSubmitting = false;
			}
		}

		/// <summary>
		/// Only Success with one or more credentials changes page. With exactly one, it is stored
		/// on the context and leads to the password page or straight to the login attempt. With
		/// more than one, the list page is shown. Zero credentials or any other code leaves the
		/// page as it is.
		/// </summary>
		private void HandleTouchAndQuickReturnCredentialResponse(CPFindCredentialsResponse findCredentialsResponse)
		{
			if (findCredentialsResponse.ResponseCode == LoginResponseCode.Success)
			{
				CPLogHelper.Info("Successful credential response received.");
				if (findCredentialsResponse.Credentials.Count == 1)
				{
					Context.ChosenCredential = findCredentialsResponse.Credentials.FirstOrDefault();

					if (Context.ChosenCredential.RequirePassword)
					{
						ChangePage(new VerifyPasswordPage(Context));
						return;
					}

					ChangePage(new AttemptToLoginPage(Context, 1000));
					return;
				}
				else if (findCredentialsResponse.Credentials.Count > 1)
				{
					// Show a selection page if there are multiple credentials.
					ChangePage(new MultipleCredentialsPage(Context, findCredentialsResponse.Credentials));
					return;
				}
			}
			else
			{
				CPLogHelper.Info($"Credential response received with ResponseCode={findCredentialsResponse.ResponseCode}. No action taken.");
			}
		}
	}
}
