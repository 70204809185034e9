/*
 * Builds the Bluetooth-token PIN login page of a credential provider tile. GetControls creates the
 * text and PIN controls, keeps them in fields and returns them together with the base page's icon,
 * title and sign-in options controls. OnSelected, OnAdvise and PinLogin later read or rewrite
 * those fields, so GetControls has to run first. At selection and again at login, the page accepts
 * only a connected user whose device is one of four Bluetooth types, then it sends the PIN to a
 * blocking credential lookup and turns the response into a LoginStructure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;

using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// ClassInterfaceType.None stops COM interop from generating a class interface, so COM clients
    /// reach the page only through the interfaces it implements.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class GateKeeperLoginPage : CredentialPage
    {
        #region Fields

        private PasswordTextControl pinControl;
        private SmallTextControl loginMethodControl;
        private SmallTextControl messageControl;
        private SmallTextControl statusTextControl;
        private SmallTextControl lockoutTextControl;
        private CancellationTokenSource _cts;

        #endregion Fields

        #region Constructors

        public GateKeeperLoginPage(IGKCPContext context) : base(context)
        {
        }

        #endregion Constructors

        #region CredentialPage Methods

        public override IEnumerable<CredentialControl> GetControls()
        {
            this.loginMethodControl = new SmallTextControl(this, "BLUETOOTH LOGIN");
            this.messageControl = new SmallTextControl(this, "Enter your GateKeeper token's PIN to login.");
            this.pinControl = new PasswordTextControl(this, "", "GATEKEEPER PIN", true);
            // The status and lockout texts are taken from the base page at this point. OnAdvise
            // copies the current values in again, because otherwise these controls keep the text
            // read here.
            this.statusTextControl = new SmallTextControl(this, StatusText);
            this.lockoutTextControl = new SmallTextControl(this, LockoutText);

            var fieldList = new List<CredentialControl>()
                    {
                        this.IconControl,
                        this.TitleControl,
                        this.loginMethodControl,
                        this.messageControl,
                        this.pinControl,
                        this.statusTextControl,
                        this.SigninOptionsControl,
                        this.lockoutTextControl,
                        new SubmitButtonControl(this, this.pinControl),
                    };

            return fieldList;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.GateKeeperBluetoothLoginPage;
        }

        public override void OnSelected()
        {
            // For example, a connected user on BT_FEITIAN_AB48 sees their user name in place of
            // "BLUETOOTH LOGIN". A connected user on any other device type keeps that heading and
            // gets the not-via-Bluetooth message instead.
            if (!ClientStatus.UserConnected)
            {
                this.messageControl.Text = "GateKeeper user not connected";
            }
            else
            {
                // This device list must match the one in PinLogin, or a tile that looks ready at
                // selection would still be refused at login.
                if (!new List<DeviceType>() { DeviceType.BT_JINJIANG, DeviceType.BT_FEITIAN_AB32, DeviceType.BT_FEITIAN_AB48, DeviceType.BT_FEITIAN_AB65 }.Contains(ClientStatus.DeviceType))
                {
                    this.messageControl.Text = "User not connected via Bluetooth token";
                }
                else
                {
                    this.loginMethodControl.Text = ClientStatus.UserName;
                }

            }


            base.OnSelected();
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();

            if (this._cts != null)
            {
                this._cts.Cancel();
            }

            return this.PinLogin();
        }

        public override void OnDeselected()
        {
            base.OnDeselected();
        }

        public override void OnAdvise()
        {
            this.statusTextControl.Text = StatusText;
            this.lockoutTextControl.Text = LockoutText;

            base.OnAdvise();
        }

        public override void OnUnadvise()
        {
            base.OnUnadvise();
        }

        #endregion CredentialPage Methods

        #region Methods

        private LoginStructure PinLogin()
        {
            // ClientStatus is read again at submit time and the result of OnSelected is not
            // reused. Each refusal below returns only an error status and makes no API call.
            if (!ClientStatus.UserConnected)
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "GateKeeper user is not currently connected",
                    },
                };
            }

            if (!new List<DeviceType>() { DeviceType.BT_JINJIANG, DeviceType.BT_FEITIAN_AB32, DeviceType.BT_FEITIAN_AB48, DeviceType.BT_FEITIAN_AB65 }.Contains(ClientStatus.DeviceType))
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "A different login method or device is currently active",
                    },
                };
            }

            // Background false and CredUI true are fixed for this page, so the PIN is the only
            // value that changes from one attempt to the next.
            var dto = new CPBluetoothLoginDto()
            {
                Background = false,
                CredUI = true,
                Pin = this.pinControl.Text,
            };

            // AsyncHelper.RunSync holds the login call until the asynchronous lookup for this
            // session finishes.
            Result<CPFindCredentialsResponse> findCredentialsResult = AsyncHelper.RunSync(() => APICalls.CPFindCredentialsBluetooth(dto, this.SessionId));

            if (findCredentialsResult.Succeeded && findCredentialsResult.Data != null)
            {
                var findCredentialsReponse = findCredentialsResult.Data;

                // The PIN is cleared on both the success and the failure path, so it does not stay
                // in the field for the next attempt. Only the response code is logged, never the
                // PIN.
                this.pinControl.Text = string.Empty;
                CPLogHelper.Info($"findCredentialsReponse.ResponseCode={findCredentialsReponse.ResponseCode}");

                return LoginStructureHelper.CreateLoginStructureBasedOnResponseCode(this.Context, findCredentialsReponse);
            }
            // A failed call or empty data ends in a default LoginStructure, and no StatusInfo is
            // set on it here.
            this.pinControl.Text = string.Empty;

            return new LoginStructure();
        }

        #endregion Methods
    }
}
