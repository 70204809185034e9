/*
 * Smartcard scan page that, at logon or workstation unlock, polls the service in the background
 * every 500 ms until a card lookup returns an outcome it acts on. Depending on the response it
 * moves to password verification, the login attempt, a choice between several credentials, PIN
 * entry or the locked page, and stops polling each time it navigates. Deselecting or unadvising
 * the page also stops the poll. Each run captures its own cancellation source, so starting a new
 * poll cancels the previous one without affecting the new one.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class SmartcardScanPage : CredentialPage
    {
        public SmartcardScanPage(GKCP provider) : base(provider)
        {
        }

        CancellationTokenSource _cts;
        /// <summary>
        /// Delay in milliseconds between one lookup and the next.
        /// </summary>
        const int SCAN_INTERVAL = 500;

        public override IEnumerable<CredentialControl> GetControls()
        {
            _ = new SmallTextControl(this, "GATEKEEPER LOGIN");

            CommandLinkControl SignInLink = new CommandLinkControl(this, "Sign-in options");
            SignInLink.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));

            _ = new CommandLinkControl(this, "Self Registration");

            lockoutTextControl = new SmallTextControl(this, Provider.LockoutText);
            statusTextControl = new SmallTextControl(this, Provider.StatusText);

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "SMARTCARD LOGIN"),
                new SmallTextControl(this, "Scan your card to login"),
                statusTextControl,
                SignInLink,
                lockoutTextControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SMARTCARD_SCAN_PAGE;
        }

        /// <summary>
        /// Returns null because a login from this page is driven only by the background poll.
        /// </summary>
        public override LoginStructure OnLogin() => null;

        public override void OnSelected()
        {
            // Polling starts only for logon and workstation unlock. In other scenarios the page
            // shows its text without scanning.
            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON || Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
            {
                StartBackgroundLoginTask();
            }
            base.OnSelected();
        }

        SmallTextControl statusTextControl;
        SmallTextControl lockoutTextControl;

        public override void OnAdvise()
        {
            statusTextControl.Text = Provider.StatusText;
            lockoutTextControl.Text = Provider.LockoutText;
            base.OnAdvise();
        }

        public override void OnDeselected()
        {
            StopBackgroundLoginTask();
            base.OnDeselected();
        }

        public override void OnUnadvise()
        {
            StopBackgroundLoginTask();
            base.OnUnadvise();
        }

        private void StartBackgroundLoginTask()
        {
            Serilog.Log.Information("SmartcardScanPage::StartBackgroundLoginTask");
            // Cancels any earlier poll before replacing the source, so only one loop acts on
            // responses.
            if (_cts != null)
            {
                _cts.Cancel();
            }

            _cts = new CancellationTokenSource();
            // The loop uses this local copy. If _cts is later replaced by a new run, the old loop
            // still sees its own cancelled token and exits.
            CancellationTokenSource cts = _cts;

            Task.Run(async () =>
            {
                // A background lookup with an empty PIN. The PIN is entered separately on the PIN
                // page when the response asks for it.
                CPSmartCardLoginDto CPLoginDto = new CPSmartCardLoginDto
                {
                    Background = true,
                    CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                    Pin = string.Empty
                };

                while (!cts.IsCancellationRequested)
                {
                    Result <CPFindCredentialsResponse> response = await APICalls.CPFindSmartCard(CPLoginDto, Provider.SessionId, cts.Token);

                    // Checked after the await so a response that arrives after the page was
                    // deselected or restarted is dropped, not acted on.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }

                    if (response.Succeeded && response.Data != null)
                    {
                        CPFindCredentialsResponse data = response.Data;

                        switch (data.ResponseCode)
                        {
                            case LoginResponseCode.Success:
                                // Exactly one credential is chosen automatically. Two or more go
                                // to the selection page, and zero falls through to break and
                                // polling continues.
                                if (response.Data.Credentials.Count == 1)
                                { 
                                    Provider.ChosenCredential = data.Credentials.FirstOrDefault();

                                    // An account that needs a password goes to verification
                                    // instead of the direct login attempt.
                                    if(Provider.ChosenCredential.RequirePassword)
                                    {
                                        ChangePage(new VerifyPasswordPage(Provider));
                                        // Cancels the shared source after the page change. This
                                        // ends the loop and also matches the cancellation done in
                                        // OnDeselected.
                                        StopBackgroundLoginTask();
                                        return;
                                    }
                                    ChangePage(new AttemptToLoginPage(Provider));
                                    StopBackgroundLoginTask();
                                    return;
                                }
                                else if (response.Data.Credentials.Count > 1)
                                {
                                    ChangePage(new MultipleCredentialsPage(Provider, data.Credentials));
                                    StopBackgroundLoginTask();
                                    return;
                                }
                                break;
                            case LoginResponseCode.SmartcardPinEnabled:
                                // Passes the service's message on, and the PIN page shows it in
                                // place of its default prompt.
                                ChangePage(new SmartCardPINPage(Provider, data.Message));
                                StopBackgroundLoginTask();
                                return;
                            case LoginResponseCode.AccountTempLocked:
                                ChangePage(new AccessLockedPage(Provider));
                                StopBackgroundLoginTask();
                                return; 
                        }
                    }

                    // Also reached for failed lookups and for response codes not handled above, so
                    // those cases keep polling.
                    Thread.Sleep(SCAN_INTERVAL);
                }

            });
        }

        private void StopBackgroundLoginTask()
        {
            Serilog.Log.Information("SmartcardScanPage::StopBackgroundLoginTask");
            // Cancels only the current source. A poll whose task has not yet noticed the
            // cancellation exits at its next check.
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }
    }
}
