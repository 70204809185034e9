/*
 * Runs an Okta sign-in flow inside a WPF user control whose frame shows one page at a time. On
 * load it checks the launch settings, the GateKeeper client, the connected user and any stored
 * credential, then opens the page that fits that state. Okta results and exceptions arrive through
 * static provider events. The result status picks the next page. On success the credential is
 * saved and an application is launched with a session redirect link, after which the host window
 * closes. All of these steps read and write the shared GKOktaProfile, and every page reports its
 * progress into one status line.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.Native.Windows;
using GateKeeper.OktaCommon.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using TextBox = HandyControl.Controls.TextBox;
using Window = System.Windows.Window;

namespace GateKeeper.OktaAccess.Windows
{
	public partial class OktaWindow : System.Windows.Controls.UserControl
	{
		#region private members
		/// <summary>
		/// Host window, found on Loaded. It is closed when the launch settings are incomplete and
		/// after a successful login, so it stays null until Loaded has run.
		/// </summary>
		private Window _parentWindow;
		/// <summary>
		/// Each page field holds the most recent instance opened through its Open method, so
		/// Unloaded can detach OnPageStatusUpdated from it.
		/// </summary>
		private OktaMFAPage _oktaMFAPage;
		private OktaMFAEnrollPage _oktaMFAEnrollPage;
		private OktaChangePasswordPage _oktaChangePasswordPage;
		private OktaLoginPage _oktaLoginPage;
		private OktaAddOrUpdateCredentialPage _oktaAddCredentialPage;
		private OktaSuccessPage _oktaSuccessPage;
		private ConnectTokenPage _connectTokenPage;
		/// <summary>
		/// Token passed to the Growl warning shown when the launch fails.
		/// </summary>
		private readonly string GrowlToken = "GKOktaLoginView";
		#endregion

		public OktaWindow()
		{
			this.InitializeComponent();
			this.Loaded += OktaWindow_Loaded;
			this.Unloaded += OktaWindow_Unloaded;
			// These are static events, so the handlers keep this control reachable until they are
			// removed in Unloaded.
			OktaResponseProvider.OnOktaResultReceived += OnOktaResultReceived;
			OktaExceptionProvider.OnOktaExceptionReceived += OnOktaExceptionReceived;
		}

		private async void OktaWindow_Loaded(object sender, RoutedEventArgs e)
		{
			_parentWindow = Window.GetWindow(this);

			// Removing before adding leaves exactly one subscription, whether the constructor
			// already added it or Unloaded removed it. Removing a handler that is not attached
			// does nothing.
			OktaResponseProvider.OnOktaResultReceived -= OnOktaResultReceived;
			OktaResponseProvider.OnOktaResultReceived += OnOktaResultReceived;
			OktaExceptionProvider.OnOktaExceptionReceived -= OnOktaExceptionReceived;
			OktaExceptionProvider.OnOktaExceptionReceived += OnOktaExceptionReceived;

			#region Setup Okta Launch Configurtion	
			// Without an application or an Okta URL there is nothing to launch, so the host window
			// is closed before any network call.
			if (GKOktaProfile.OktaLaunchSettings == null ||
				string.IsNullOrEmpty(GKOktaProfile.OktaLaunchSettings.Application) ||
				string.IsNullOrEmpty(GKOktaProfile.OktaLaunchSettings.OktaURL))
			{
				_parentWindow.Close();
				return;
			}

			this.Dispatcher.Invoke(() =>
			{
				oktadomain.Text = GKOktaProfile.OktaLaunchSettings.OktaURL;
			});

			// Check GateKeeper plugin status
			UpdateStatusText("Checking GateKeeper Client...");

			// If the client is not active the flow stops here with a red message, and no page is
			// opened.
			var clientStatus = await APICalls.GetClientStatus();

			if (!clientStatus.Succeeded)
			{
				UpdateStatusText("GateKeeper Client is not active. Please contact your administrator.", true);
				return;
			}

			// Ensure action Okta Action are enabled
			await ManageCredentials.LaunchOktaPlugin();

			// Get Connected Token
			await GetConnectedUser();

			// IsUserConnected and HasCredential are set as side effects of the two awaited calls
			// before them, which is why those awaits must finish first.
			if (GKOktaProfile.IsUserConnected)
			{
				// Fetch Okta Credential
				await GetOktaCredential();

				if (GKOktaProfile.HasCredential)
				{
					// Show OktaLoginPage
					OpenOktaLoginPage();
				}
				else
				{
					// Show OktaAddOrUpdateCredentialPage
					UpdateStatusText("Please add your Okta login information");
					OpenOktaAddOrUpdateCredentialPage();
				}
			}
			else
			{
				// Show ConnectToken Page
				UpdateStatusText("Please connect your GateKeeper token");
				OpenConnectTokenPage();
			}
			#endregion
		}

		/// <summary>
		/// Detaches from the static providers and from each page still referenced. A later Loaded
		/// subscribes again.
		/// </summary>
		private void OktaWindow_Unloaded(object sender, RoutedEventArgs e)
		{
			OktaResponseProvider.OnOktaResultReceived -= OnOktaResultReceived;
			OktaExceptionProvider.OnOktaExceptionReceived -= OnOktaExceptionReceived;

			if (_oktaLoginPage != null)
				_oktaLoginPage.OnStatusUpdated -= OnPageStatusUpdated;

			if (_oktaMFAPage != null)
				_oktaMFAPage.OnStatusUpdated -= OnPageStatusUpdated;

			if (_oktaMFAEnrollPage != null)
				_oktaMFAEnrollPage.OnStatusUpdated -= OnPageStatusUpdated;

			if (_oktaAddCredentialPage != null)
				_oktaAddCredentialPage.OnStatusUpdated -= OnPageStatusUpdated;

			if (_oktaSuccessPage != null)
				_oktaSuccessPage.OnStatusUpdated -= OnPageStatusUpdated;

			if (_oktaChangePasswordPage != null)
				_oktaChangePasswordPage.OnStatusUpdated -= OnPageStatusUpdated;
		}

		private void OnPageStatusUpdated(object sender, string e)
		{
			UpdateStatusText(e);
		}

		/// <summary>
		/// Every status that leads on stores the new StateToken in GKOktaProfile first, because the
		/// page opened next continues the Okta transaction from that token.
		/// </summary>
		private async void OnOktaResultReceived(object sender, OktaResultReceivedEventArgs e)
		{
			var authResult = e.OktaResult;
			var isPrimary = e.IsPrimary;
			if (authResult == null)
			{
				UpdateStatusText("Invalid login information.");
				return;
			}

			switch (authResult.Status)
			{
				case "SUCCESS":
					// On SUCCESS the success page is shown first, then the credential is saved.
					// The launch runs last because HandleSuccessfulLogin always closes the window.
					GKOktaProfile.SessionToken = authResult.SessionToken;
					GKOktaProfile.StateToken = authResult.StateToken;
					OpenOktaSuccessPage();
					await SaveOktaCredential();
					await HandleSuccessfulLogin();
					break;
				case "MFA_REQUIRED":
					GKOktaProfile.StateToken = authResult.StateToken;
					OpenOktaMFAPage();
					break;
				case "MFA_ENROLL":
					GKOktaProfile.StateToken = authResult.StateToken;
					OpenOktaMFAEnrollPage();
					break;
				case "PASSWORD_WARN":
				case "PASSWORD_EXPIRED":
					GKOktaProfile.StateToken = authResult.StateToken;
					// Both password statuses pass false, so the expired-password message is shown
					// for either one.
					OpenOktaChangePasswordPage(false);
					break;
				case "MFA_CHALLENGE":
				case "UNAUTHENTICATED":
				case "PASSWORD_RESET":
				case "MFA_ENROLL_ACTIVATE":
				case "RECOVERY_CHALLENGE":
				case "RECOVERY":
				default:
					UpdateStatusText($"Unsupported Condition: {authResult.Status}.\nPlease contact your Okta Administrator.", true);
					break;
			}
		}

		/// <summary>
		/// Prefers the first error cause's summary, then the exception's own summary. It returns
		/// null when neither has text, which makes the caller fall back to a fixed message.
		/// </summary>
		private string GetOktaErrorMessage(OktaException oktaException)
		{
			if ((oktaException.ErrorCauses.Length > 0) &&
				(oktaException.ErrorCauses.FirstOrDefault() != null) &&
				(!string.IsNullOrEmpty(oktaException.ErrorCauses.FirstOrDefault().ErrorSummary)))
			{
				return oktaException.ErrorCauses.FirstOrDefault().ErrorSummary;
			}
			else if (!string.IsNullOrEmpty(oktaException.ErrorSummary))
			{
				return oktaException.ErrorSummary;
			}

			return null;
		}

		private void OnOktaExceptionReceived(object sender, OktaExceptionReceivedEventArgs e)
		{
			var oktaException = e.OktaException;
			var oktaErrorMessage = GetOktaErrorMessage(oktaException);
			var isPrimary = e.IsPrimary;

			// The error code only chooses the fallback text. Any summary taken from the exception
			// replaces it.
			var message = oktaException.ErrorCode switch
			{
				"E0000004" => string.IsNullOrEmpty(oktaErrorMessage) ? "Authentication Failed" : oktaErrorMessage,
				"E0000068" => string.IsNullOrEmpty(oktaErrorMessage) ? "Invalid Passcode/Answer" : oktaErrorMessage,
				"E0000014" => string.IsNullOrEmpty(oktaErrorMessage) ? "Change Password Failed" : oktaErrorMessage,
				_ => string.IsNullOrEmpty(oktaErrorMessage) ? "Unknown Okta Error" : oktaErrorMessage
			};

			// For this code the flow goes back to the credential page so the user can correct the
			// stored login.
			if (oktaException.ErrorCode == "E0000004")
				OpenOktaAddOrUpdateCredentialPage();

			UpdateStatusText(message, isPrimary);
		}

		/// <summary>
		/// Dispatcher.Invoke runs the update on the UI thread, so event handlers and async
		/// continuations can call this from any thread. Red marks an error; otherwise the text is
		/// black.
		/// </summary>
		public void UpdateStatusText(string text, bool error = false)
		{
			this.Dispatcher.Invoke(() =>
			{
				oktaStatus.Foreground = error ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) :
											new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
				oktaStatus.Text = text;
			});
		}

		private void OpenOktaChangePasswordPage(bool warn = false)
		{
			if (warn)
				UpdateStatusText("Your password is about to expire soon. Please create a new one.");
			else
				UpdateStatusText("Your password has expired. Please create a new one.");

			// Each Open method builds a new page, routes its status events to this control and
			// navigates the frame to it.
			_oktaChangePasswordPage = new OktaChangePasswordPage();
			_oktaChangePasswordPage.OnStatusUpdated += OnPageStatusUpdated;
			frame.NavigationService.Navigate(_oktaChangePasswordPage);
		}

		private void OpenOktaMFAEnrollPage()
		{
			UpdateStatusText("Please set up security methods");

			_oktaMFAEnrollPage = new OktaMFAEnrollPage();
			_oktaMFAEnrollPage.OnStatusUpdated += OnPageStatusUpdated;
			frame.NavigationService.Navigate(_oktaMFAEnrollPage);
		}

		private void OpenOktaMFAPage()
		{
			_oktaMFAPage = new OktaMFAPage();
			_oktaMFAPage.OnStatusUpdated += OnPageStatusUpdated;
			frame.NavigationService.Navigate(_oktaMFAPage);
		}

		private void OpenOktaSuccessPage()
		{
			_oktaSuccessPage = new OktaSuccessPage();
			_oktaSuccessPage.OnStatusUpdated += OnPageStatusUpdated;
			frame.NavigationService.Navigate(_oktaSuccessPage);
		}

		private void OpenOktaAddOrUpdateCredentialPage()
		{
			_oktaAddCredentialPage = new OktaAddOrUpdateCredentialPage();
			_oktaAddCredentialPage.OnStatusUpdated += OnPageStatusUpdated;
			frame.NavigationService.Navigate(_oktaAddCredentialPage);
		}

		private void OpenOktaLoginPage()
		{
			_oktaLoginPage = new OktaLoginPage();
			_oktaLoginPage.OnStatusUpdated += OnPageStatusUpdated;
			frame.NavigationService.Navigate(_oktaLoginPage);
		}

		private void OpenConnectTokenPage()
		{
			_connectTokenPage = new ConnectTokenPage();
			_connectTokenPage.OnStatusUpdated += OnPageStatusUpdated;
			// Only this page reports a connected user, and that report continues the flow in
			// OnUserConnected.
			_connectTokenPage.OnUserConnected += OnUserConnected;
			frame.NavigationService.Navigate(_connectTokenPage);
		}

		/// <summary>
		/// A false argument leaves the current page in place. A true argument repeats the
		/// credential branch that Loaded runs for an already connected user.
		/// </summary>
		private async void OnUserConnected(object sender, bool e)
		{
			if (e)
			{
				// Fetch Okta Credential
				System.Threading.Thread.Sleep(1000);
				await GetOktaCredential();

				if (GKOktaProfile.HasCredential)
				{
					// Show OktaLoginPage
					OpenOktaLoginPage();
				}
				else
				{
					// Show OktaAddOrUpdateCredentialPage
					OpenOktaAddOrUpdateCredentialPage();
				}
			}
		}

		/// <summary>
		/// Sets HasCredential from whether a credential was fetched. It stores the credential and
		/// the answer parsed from its metadata, then decrypts it by ID to fill in the password.
		/// UseOktaCredential is called only when decryption returns a result. If decryption fails,
		/// HasCredential stays true but the password is not filled in.
		/// </summary>
		private async Task GetOktaCredential()
		{
			UpdateStatusText("Fetching credentials...");

			var userCredential = await ManageCredentials.FetchOktaCredential();
			GKOktaProfile.HasCredential = userCredential != null;

			if (!GKOktaProfile.HasCredential)
			{
				UpdateStatusText("Okta credential not found");
				return;
			}

			GKOktaProfile.OktaCredential = userCredential;
			GKOktaProfile.Answer = ManageCredentials.ParseMetaObject(GKOktaProfile.OktaCredential);

			UpdateStatusText("Decrypting Okta credential...");

			// Decrypt
			var associatedUserCredential = await ManageCredentials.DecryptOktaCredential(userCredential.ID);
			if (associatedUserCredential != null)
			{
				GKOktaProfile.OktaCredential.Password = associatedUserCredential.Password;
				await ManageCredentials.UseOktaCredential(userCredential.ID);
			}
			else
			{
				UpdateStatusText("Failed to decrypt Okta credential");
			}
		}

		private async Task GetConnectedUser()
		{
			UpdateStatusText("Fetching connected user...");

			var activeUserResult = await APICalls.GetUser();
			// The property pattern also rejects a null result. IsUserConnected is only ever set to
			// true here, so an earlier true value survives a failed call.
			if (activeUserResult is { Succeeded: true } && activeUserResult.Data != null)
			{
				GKOktaProfile.ConnectedUser = activeUserResult.Data;
				GKOktaProfile.IsUserConnected = true;
			}

			if (!GKOktaProfile.IsUserConnected)
			{
				UpdateStatusText("No GateKeeper user.");
				return;
			}

			UpdateStatusText("Connected user found");
		}

		/// <summary>
		/// Does nothing without a credential in the profile. With no stored credential it adds the
		/// one the user entered. With a stored one it updates it only when the credential or the
		/// answer has changed.
		/// </summary>
		private async Task SaveOktaCredential()
		{
			if (GKOktaProfile.OktaCredential != null)
			{
				if (!GKOktaProfile.HasCredential) // Save new Okta credential
				{
					UpdateStatusText("Saving Okta Credential to your GateKeeper profile...");

					if (await ManageCredentials.AddOktaCredential(GKOktaProfile.OktaCredential))
					{
						UpdateStatusText("Saved Okta Credential to your GateKeeper profile");

						// The answer is written into the credential's metadata only after it has
						// been added. The saved copy is fetched again to get its ID and decrypted
						// to get the password, so the update sends the full credential.
						if (!string.IsNullOrEmpty(GKOktaProfile.Answer))
						{
							var savedCredential = await ManageCredentials.FetchOktaCredential();
							if (savedCredential != null)
								GKOktaProfile.OktaCredential = savedCredential;

							// When the fetch returns null, decryption is skipped and so is the
							// answer update.
							var associatedUserCredential = savedCredential == null ? null : await ManageCredentials.DecryptOktaCredential(GKOktaProfile.OktaCredential.ID);
							if (associatedUserCredential != null)
							{
								GKOktaProfile.OktaCredential.Password = associatedUserCredential.Password;
								GKOktaProfile.OktaCredential.Meta = ManageCredentials.UpdateMetaObject(GKOktaProfile.OktaCredential, GKOktaProfile.Answer);

								if (await ManageCredentials.UpdateOktaCredential(GKOktaProfile.OktaCredential))
								{
									UpdateStatusText("Saved security answer question to your Okta credential");
								}
								else
								{
									UpdateStatusText("Failed to save security answer question to your Okta credential");
								}
							}
						}
					}
					else
					{
						UpdateStatusText("Failed to save Okta Credential to your GateKeeper profile");
					}
				}
				else if (GKOktaProfile.CredentialUpdated || GKOktaProfile.AnswerUpdated) // Okta credential updated
				{
					UpdateStatusText("Updating Okta Credential in your GateKeeper profile...");

					if (GKOktaProfile.AnswerUpdated) // If user entered a new answer to security questions
					{
						GKOktaProfile.OktaCredential.Meta = ManageCredentials.UpdateMetaObject(GKOktaProfile.OktaCredential, GKOktaProfile.Answer);
					}

					if (await ManageCredentials.UpdateOktaCredential(GKOktaProfile.OktaCredential))
					{
						UpdateStatusText("Updated Okta Credential in your GateKeeper profile");
					}
					else
					{
						UpdateStatusText("Failed to update Okta Credential in your GateKeeper profile");
					}
				}
			}
		}

		private async Task HandleSuccessfulLogin()
		{
			var protocol = "https";

			// The session token and the redirect target are joined into an https
			// sessionCookieRedirect link on the Okta host. The link is also kept in the profile so
			// the fallback can copy it.
			GKOktaProfile.LaunchUrl = $"{protocol}://{GKOktaProfile.OktaLaunchSettings.OktaURL}/login/sessionCookieRedirect?token={GKOktaProfile.SessionToken}&redirectUrl={protocol}://{GKOktaProfile.OktaLaunchSettings.RedirectURL}";
			try
			{
				// The native process launch runs off the UI thread. If it throws or reports failure,
				// the catch branch below copies the link to the clipboard instead.
				var launched = await Task.Run(() =>
				{
					return LaunchApplication(GKOktaProfile.OktaLaunchSettings.Application, GKOktaProfile.LaunchUrl);
				});

				// A false return is turned into an exception so that both failure paths reach the
				// same clipboard fallback.
				if (!launched)
					throw new InvalidOperationException("Application launch failed.");

				// The delay keeps the success page visible before the finally block closes the
				// window.
				await Task.Delay(3000);

			}
			catch (Exception)
			{
				// Clipboard.SetText runs on the UI thread here, before the warning is shown. The
				// 5000 ms wait afterwards matches the Growl WaitTime of 5 seconds.
				Clipboard.SetText(GKOktaProfile.LaunchUrl);
				await Task.Run(() =>
				{
					Growl.Warning(new GrowlInfo
					{
						Message = "Could not launch the browser automatically.\n The Okta login link has been copied to your clipboard.\nPlease launch the browser and paste the link in the address field.",
						Token = GrowlToken,
						WaitTime = 5,
						StaysOpen = false,
						ShowCloseButton = true,
						ShowDateTime = false
					});
				});

				await Task.Delay(5000);
			}
			finally
			{
				// The window closes whether the launch succeeded or fell back to the clipboard.
				_parentWindow.Close();
			}
		}

		private bool LaunchApplication(string application, string args)
		{
			// The link is wrapped in double quotes as a single argument, and any quote inside it
			// becomes %22 so it cannot end the argument early. A null link gives an empty quoted
			// argument.
			return LaunchAppNative.CreateProcessInConsoleSession(application + " \"" + args?.Replace("\"", "%22") + "\"", true);
		}
	}
}
