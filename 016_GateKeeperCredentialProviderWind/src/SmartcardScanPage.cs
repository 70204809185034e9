/*
 * Waits for a card scan and turns it into the next sign-in step. OnAdvise subscribes
 * CardScannedEventHandler to EventsDispatcher.CardScanned and OnUnadvise removes it, so scans are
 * handled only while the page is advised. The handler sends the scanned device id and scan time to
 * CPFindSmartCard. From the response code it moves to password verification, direct login,
 * credential choice, PIN entry, a locked page or an error page. _isSmartCardSubmitting keeps a
 * second scan from starting another request while one is in flight.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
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
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set while a scan is being submitted; it is cleared at the end of the handler, but not
        /// when a page change returns early.
        /// </summary>
        private bool _isSmartCardSubmitting = false;
        SmallTextControl statusTextControl;
        SmallTextControl lockoutTextControl;

        public SmartcardScanPage(IGKCPContext context) : base(context)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var loginLabel = new SmallTextControl(this, "GATEKEEPER LOGIN");

            var Link = new CommandLinkControl(this, "Self Registration");

            lockoutTextControl = new SmallTextControl(this, LockoutText);
            statusTextControl = new SmallTextControl(this, StatusText);

            var UIControls = new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this,"SMARTCARD LOGIN"),
                new SmallTextControl(this, "Scan your card to login"),
                statusTextControl,
                SigninOptionsControl,
                lockoutTextControl
            };

            return UIControls;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SmartCard;
        }

        /// <summary>
        /// Nothing is typed on this page; sign-in is driven by the card scan event.
        /// </summary>
        public override LoginStructure OnLogin() => null;

        public override void OnSelected()
        {
            base.OnSelected();
        }

        public override void  OnAdvise()
        {
            statusTextControl.Text = StatusText;
            lockoutTextControl.Text = LockoutText;
            CPLogHelper.Info($"Added event handler for {nameof(EventsDispatcher.CardScanned)}.");

            // Each OnAdvise adds one more subscription, so it must be matched by OnUnadvise or a
            // single scan would run the handler more than once.
            EventsDispatcher.CardScanned += CardScannedEventHandler;
            base.OnAdvise();
        }
        public override void OnDeselected()
        {
            base.OnDeselected();
        }

        public override void OnUnadvise()
        {
            EventsDispatcher.CardScanned -= CardScannedEventHandler;
            CPLogHelper.Info($"Removed event handler for {nameof(EventsDispatcher.CardScanned)}.");
            base.OnUnadvise();
        }

        void CardScannedEventHandler(Result<NFCDevice> cardScannedResult)
        {
            CPLogHelper.Info($"{nameof(EventsDispatcher.CardScanned)} event received in " +
                $"{nameof(SmartcardScanPage)}.");

            // Failed or empty scan results are dropped without touching the submission flag.
            if (cardScannedResult is null || !cardScannedResult.Succeeded ||
                cardScannedResult.Data is null)
            {
                return;
            }

            if (_isSmartCardSubmitting)
            {
                CPLogHelper.Info("Smart card submission already in progress. Ignoring this scan.");
                return;
            }

            _isSmartCardSubmitting = true;

            try
            {
                // The request carries the scanned device and its scan time, plus whether the
                // provider runs under CredUI.
                var dto = new CPSmartCardLoginDto
                {
                    CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                    DeviceID = cardScannedResult.Data.DeviceID,
                    LastScanned = cardScannedResult.Data.LastScanned
                };

                // Runs synchronously on the event's thread; a second scan during this call is
                // ignored through the flag set above.
                var response = AsyncHelper.RunSync(() =>
                    APICalls.CPFindSmartCard(dto, SessionId));

                if (response.Succeeded && !(response.Data is null))
                {
                    var data = response.Data;
                    switch (data.ResponseCode)
                    {
                        // Device errors and lockouts leave the user on this page; the flag is
                        // cleared below so the next scan is accepted.
                        case LoginResponseCode.FailedGenericDeviceError:
                        case LoginResponseCode.FailLockedOut:
                            break;

                        case LoginResponseCode.Success:

                            // A single credential is chosen automatically, e.g. one result with
                            // RequirePassword true goes to VerifyPasswordPage, otherwise to
                            // AttemptToLoginPage. Two or more go to MultipleCredentialsPage, and
                            // zero falls through to the break, staying on this page.
                            if (response.Data.Credentials.Count == 1)
                            {
                                Context.ChosenCredential = response.Data.Credentials
                                    .FirstOrDefault();
                                if(Context.ChosenCredential.RequirePassword)
                                    ChangePage(new VerifyPasswordPage(Context));
                                else
                                    ChangePage(new AttemptToLoginPage(Context, 1000));
                                return;
                            }
                            else if (response.Data.Credentials.Count > 1)
                            {
                                ChangePage(new MultipleCredentialsPage(Context, 
                                    data.Credentials));
                                return;
                            }
                            break;

                        // The service asks for the PIN; its message becomes the prompt on
                        // SmartCardPINPage.
                        case LoginResponseCode.AdditionalInfoNeededSmartCardPIN:
                            ChangePage(new SmartCardPINPage(Context, data.Message));
                            return;

                        case LoginResponseCode.FailLockedOutNeedToCreateNewPIN:
                            ChangePage(new AccessLockedPage(Context));
                            return;

                        // The service's message and help text are shown on ErrorPage; a null
                        // message is logged as an empty string.
                        case LoginResponseCode.Failed:
                            CPLogHelper.Info(data.Message ?? "");
                            var page = new ErrorPage(Context, data.Message, data.Help);
                            ChangePage(page);
                            return;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                CPLogHelper.Warn($"{nameof(CardScannedEventHandler)} canceled.");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error in {nameof(CardScannedEventHandler)}: " +
                    $"{ex.Message}");
            }

            // Reached after a response that does not navigate, a response code not listed above, a
            // failed call or a caught exception, so scans are accepted again.
            _isSmartCardSubmitting = false;
        }
    }
}
