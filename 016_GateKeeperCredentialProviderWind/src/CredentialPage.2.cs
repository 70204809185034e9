/*
 * Serves one page of a Windows credential provider tile as a COM credential object, where every
 * field id is an index into the control list a subclass returns from GetControls. GetSerialization
 * runs the subclass's OnLogin, then either moves to another page, returns status text with no
 * credential, or packs the credential into a Kerberos change-password request, an unlock logon
 * buffer or a CredPackAuthenticationBuffer blob tagged with the Negotiate package id. ReportResult
 * maps the logon status pair to a LoginResult, and OnLoginResult picks the message or next page.
 * The tryLogin flag is set by TryLogin, reported by SetSelected and cleared by GetSerialization.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using Serilog;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class CredentialPage : IConnectableCredentialProviderCredential, ICredentialProviderCredential
    {
        /// <summary>
        /// NTSTATUS codes compared against ntsStatus and ntsSubstatus in ReportResult. The
        /// unchecked cast keeps the high bit, so each one is a negative int that matches the signed
        /// values the host passes in.
        /// </summary>
        private const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
        private const int STATUS_EXTENDED_ATTRIBUTES_UNAVAILABLE = unchecked((int)0xC0000052);
        private const int STATUS_NO_LOGON_SERVERS = unchecked((int)0xC000005E);
        private const int STATUS_NO_SUCH_USER = unchecked((int)0xC0000064);
        private const int STATUS_WRONG_PASSWORD = unchecked((int)0xC000006A);
        private const int STATUS_ILL_FORMED_PASSWORD = unchecked((int)0xC000006B);
        private const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);
        private const int STATUS_LOGON_FAILURE = unchecked((int)0xC000006D);
        private const int STATUS_ACCOUNT_RESTRICTION = unchecked((int)0xC000006E);
        private const int STATUS_INVALID_LOGON_HOURS = unchecked((int)0xC000006F);
        private const int STATUS_INVALID_WORKSTATION = unchecked((int)0xC0000070);
        private const int STATUS_PASSWORD_EXPIRED = unchecked((int)0xC0000071);
        private const int STATUS_ACCOUNT_DISABLED = unchecked((int)0xC0000072);
        private const int STATUS_INVALID_SERVER_STATE = unchecked((int)0xC00000DC);
        private const int STATUS_TIME_DIFFERENCE_AT_DC = unchecked((int)0xC0000133);
        private const int STATUS_LOGON_TYPE_NOT_GRANTED = unchecked((int)0xC000015B);
        private const int STATUS_TRUSTED_DOMAIN_FAILURE = unchecked((int)0xC000018C);
        private const int STATUS_NETLOGON_NOT_STARTED = unchecked((int)0xC0000192);
        private const int STATUS_ACCOUNT_EXPIRED = unchecked((int)0xC0000193);
        private const int STATUS_PASSWORD_MUST_CHANGE = unchecked((int)0xC0000224);
        private const int STATUS_ACCOUNT_LOCKED_OUT = unchecked((int)0xC0000234);
        private const int STATUS_UNFINISHED_CONTEXT_DELETED = unchecked((int)0xC00002EE);

        /// <summary>
        /// Field ids given by the host are positions in this list, so the order that GetControls
        /// yields is the field order. The list is built once in the constructor and never changes
        /// afterwards.
        /// </summary>
        private readonly List<CredentialControl> _controls;
        private readonly LoginPages _pageInfo;

        public IReadOnlyList<CredentialControl> Controls =>
            _controls;

        public LoginPages PageInfo =>
            _pageInfo;

        /// <summary>
        /// Every page shows the provider's shared logo rather than keeping a bitmap of its own.
        /// </summary>
        public Bitmap Logo =>
            Provider.Logo;

        /// <summary>
        /// Each read constructs a new TileImageControl, so two reads never return the same
        /// instance. A page that lists it in GetControls should keep the instance it put there,
        /// because IndexOf looks up that stored instance.
        /// </summary>
        public CredentialControl IconControl =>
            new TileImageControl(this, Logo);

        /// <summary>
        /// Like IconControl, each read builds a fresh control, here with the fixed title text.
        /// </summary>
        public CredentialControl TitleControl =>
            new TileTextControl(this, "GATEKEEPER");

        public GKCP Provider { get; private set; }

        /// <summary>
        /// Holds the event sink the host passed to Advise. It stays null until Advise runs and is
        /// reset to its default by UnAdvise.
        /// </summary>
        public ICredentialProviderCredentialEvents Events { get; private set; }

        public CredentialPage(GKCP provider)
        {
            // Provider is assigned before the abstract calls below, so GetControls and GetPageInfo
            // overrides can already use it. The derived constructor body has not run yet at this
            // point, so the overrides must not depend on anything that body sets.
            Provider = provider;
            _controls = new List<CredentialControl>(GetControls());
            _pageInfo = GetPageInfo();
        }

        public uint IndexOf(CredentialControl control)
        {
            // When the control is not in the list, List.IndexOf gives -1 and the cast turns it
            // into uint.MaxValue (4294967295). A caller passing that to the host as a field id
            // gets an id that matches no field.
            return (uint)_controls.IndexOf(control);
        }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            // A null sink is ignored, but OnAdvise still runs either way.
            if (pcpce != null)
            {
                // The sink is stored and AddRef'd so it stays alive while the page holds it.
                // UnAdvise makes the matching Release.
                Events = pcpce;
                //We must maintain a reference to this object
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
            }
            OnAdvise();
            return HResultValues.S_OK;
        }

        public int UnAdvise()
        {
            if (Events != null)
            {
                // Releases the reference taken in Advise before the field is cleared. If Advise
                // never received a sink, nothing is released and only OnUnadvise runs.
                Marshal.Release(Marshal.GetIUnknownForObject(Events));
                Events = default;
            }
            OnUnadvise();
            return HResultValues.S_OK;
        }

        /// <summary>
        /// The host reads pbAutoLogon as a request to log on immediately. It is 1 only when
        /// TryLogin set the flag before this selection, and GetSerialization's finally clears the
        /// flag again, so one TryLogin gives one automatic attempt.
        /// </summary>
        public int SetSelected(out int pbAutoLogon)
        {
            // OnSelected runs first, so an override sees the page as selected before the
            // auto-logon answer is sent to the host.
            OnSelected();
            pbAutoLogon = tryLogin ? 1 : 0;
            return HResultValues.S_OK;
        }

        public int SetDeselected()
        {
            OnDeselected();
            return HResultValues.S_OK;
        }

        /// <summary>
        /// The field id indexes _controls directly. An id outside the list throws, and it is not
        /// turned into an HResultValues.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // Both states are read from the same control on every call, so a control can change
            // its own state between calls and the host picks up the change on its next query.
            pcpfis = _controls[(int)dwFieldID].FieldInteractiveState;
            pcpfs = _controls[(int)dwFieldID].FieldState;
            return HResultValues.S_OK;
        }

        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            // The field id indexes _controls without a bounds check, so an id past the end throws
            // instead of returning an HRESULT. The same lookup is used by every getter and setter
            // below.
            var control = _controls[(int)dwFieldID];
            // Only the six text-bearing control types have a string. Any other control, such as an
            // image, checkbox or combo box, returns an empty string with E_NOTIMPL.
            if (control is TileTextControl)
            {
                ppsz = (control as TileTextControl).Text;
            }
            else if (control is SmallTextControl)
            {
                ppsz = (control as SmallTextControl).Text;
            }
            else if (control is LargeTextControl)
            {
                ppsz = (control as LargeTextControl).Text;
            }
            else if (control is CommandLinkControl)
            {
                ppsz = (control as CommandLinkControl).Text;
            }
            else if (control is EditTextControl)
            {
                ppsz = (control as EditTextControl).Text;
            }
            else if (control is PasswordTextControl)
            {
                ppsz = (control as PasswordTextControl).Text;
            }
            else
            {
                ppsz = string.Empty;
                return HResultValues.E_NOTIMPL;
            }
            return HResultValues.S_OK;
        }

        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            var control = _controls[(int)dwFieldID];
            if (control is TileImageControl)
            {
                var image = (control as TileImageControl).Image;
                // GetHbitmap makes a new GDI bitmap on each call and hands the handle to the
                // caller, who must delete it. A control with no image returns a zero handle but
                // still S_OK.
                phbmp = image == null ? IntPtr.Zero : image.GetHbitmap();
                return HResultValues.S_OK;
            }
            else
            {
                phbmp = IntPtr.Zero;
                return HResultValues.E_NOTIMPL;
            }
        }

        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            var control = _controls[(int)dwFieldID];
            if (control is CheckboxControl)
            {
                ppszLabel = (control as CheckboxControl).Text;
                // The COM interface uses an int flag, so true becomes 1 and false becomes 0.
                pbChecked = (control as CheckboxControl).Checked ? 1 : 0;
                return HResultValues.S_OK;
            }
            else
            {
                ppszLabel = string.Empty;
                pbChecked = 0;
                return HResultValues.E_NOTIMPL;
            }
        }

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            var control = _controls[(int)dwFieldID];
            if (control is SubmitButtonControl)
            {
                // The adjacent control is turned back into a field id through IndexOf. If that
                // control is not in _controls, the host receives uint.MaxValue.
                pdwAdjacentTo = IndexOf((control as SubmitButtonControl).Adjacent);
                return HResultValues.S_OK;
            }
            else
            {
                pdwAdjacentTo = 0;
                return HResultValues.E_NOTIMPL;
            }
        }

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            var control = _controls[(int)dwFieldID];
            if (control is ComboBoxControl)
            {
                pcItems = (uint)(control as ComboBoxControl).Count;
                // A SelectedIndex of -1 (nothing selected) becomes uint.MaxValue after the cast.
                pdwSelectedItem = (uint)(control as ComboBoxControl).SelectedIndex;
                return HResultValues.S_OK;
            }
            else
            {
                pcItems = 0;
                pdwSelectedItem = 0;
                return HResultValues.E_NOTIMPL;
            }
        }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            var control = _controls[(int)dwFieldID];
            if (control is ComboBoxControl)
            {
                // dwItem is passed through as an int index. Range checking is left to
                // ComboBoxControl.Get.
                ppszItem = (control as ComboBoxControl).Get((int)dwItem);
                return HResultValues.S_OK;
            }
            else
            {
                ppszItem = string.Empty;
                return HResultValues.E_NOTIMPL;
            }
        }

        public int SetStringValue(uint dwFieldID, string psz)
        {
            // Text the host types into an edit or password field is pushed into the control
            // through internal_TextUpdated, so the control and any listener on it stay in step
            // with the screen.
            var control = _controls[(int)dwFieldID];
            if (control is EditTextControl)
            {
                (control as EditTextControl).internal_TextUpdated(psz);
                return HResultValues.S_OK;
            }
            else if (control is PasswordTextControl)
            {
                (control as PasswordTextControl).internal_TextUpdated(psz);
                return HResultValues.S_OK;
            }
            else
            {
                return HResultValues.E_NOTIMPL;
            }
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            var control = _controls[(int)dwFieldID];
            if (control is CheckboxControl)
            {
                (control as CheckboxControl).internal_CheckedUpdated(bChecked != 0);
                return HResultValues.S_OK;
            }
            else
            {
                return HResultValues.E_NOTIMPL;
            }
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            var control = _controls[(int)dwFieldID];
            if (control is ComboBoxControl)
            {
                (control as ComboBoxControl).internal_SelectedIndexUpdated((int)dwSelectedItem);
                return HResultValues.S_OK;
            }
            else
            {
                return HResultValues.E_NOTIMPL;
            }
        }

        public int CommandLinkClicked(uint dwFieldID)
        {
            var control = _controls[(int)dwFieldID];
            if (control is CommandLinkControl)
            {
                (control as CommandLinkControl).internal_Clicked();
                return HResultValues.S_OK;
            }
            else
            {
                return HResultValues.E_NOTIMPL;
            }
        }

        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // Logs the page and the usage scenario, so each serialization attempt in the log can
            // be traced to the page that produced it.
            Log.Information(LogMethodCall.MethodCall($"{PageInfo}::{Usage}"));
            try
            {
                // OnLogin decides the outcome, and the branches below check its fields in a fixed
                // order: NextPage, then a missing credential or user name, then UpdatedPassword,
                // then the unlock scenario, then the default packing.
                var loginResult = this.OnLogin();
                if (loginResult.NextPage != null)
                {
                    // Nothing is serialized when the page changes. Control leaves the try and
                    // reaches the final return at the bottom, which reports
                    // CPGSR_NO_CREDENTIAL_NOT_FINISHED.
                    ChangePage(loginResult.NextPage);
                }
                else
                {
                    // A missing credential or an empty user name ends the attempt with only the
                    // page's status text and icon shown. OnLogin must fill StatusInfo here,
                    // because its Text and Icon are read without a null check.
                    if (loginResult.Credential == null || string.IsNullOrEmpty(loginResult.Credential.UserName))
                    {
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                        pcpcs = default;
                        ppszOptionalStatusText = loginResult.StatusInfo.Text;
                        pcpsiOptionalStatusIcon = loginResult.StatusInfo.Icon;
                        return HResultValues.S_OK;
                    }
                    else if (!string.IsNullOrEmpty(loginResult.UpdatedPassword))
                    {
                        // A non-empty UpdatedPassword means a password change. The request carries
                        // the old password from the credential and the new one from
                        // UpdatedPassword.
                        Log.Information(LogMethodCall.MethodCall($"{PageInfo}::{Usage}::UpdatePassword"));
                        var request = new PInvoke.KERB_CHANGEPASSWORD_REQUEST();
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                        pcpcs = default;

                        request.AccountName = new PInvoke.UNICODE_STRING(loginResult.Credential.UserName);
                        request.DomainName = new PInvoke.UNICODE_STRING(loginResult.Credential.Domain);
                        request.OldPassword = new PInvoke.UNICODE_STRING(loginResult.Credential.Password);
                        request.NewPassword = new PInvoke.UNICODE_STRING(loginResult.UpdatedPassword);
                        request.Impersonating = 0;
                        request.MessageType = PInvoke.KERB_PROTOCOL_MESSAGE_TYPE.KerbChangePasswordMessage;
                        // Builds one flat blob laid out as the fixed struct followed by the
                        // domain, account, old-password and new-password bytes, in that order.
                        // temp gets each string's offset from the start of the blob as its buffer
                        // value. For example, with struct size S and a domain Length of 10, the
                        // domain sits at S and the account at S+10.
                        var totalSize = (Marshal.SizeOf(typeof(PInvoke.KERB_CHANGEPASSWORD_REQUEST)));
                        var temp = request;
                        temp.DomainName.buffer = new IntPtr(totalSize);
                        totalSize += request.DomainName.Length;
                        temp.AccountName.buffer = new IntPtr(totalSize);
                        totalSize += request.AccountName.Length;
                        temp.OldPassword.buffer = new IntPtr(totalSize);
                        totalSize += request.OldPassword.Length;
                        temp.NewPassword.buffer = new IntPtr(totalSize);
                        totalSize += request.NewPassword.Length;

                        // The struct is pinned so its bytes can be copied straight into the head
                        // of the blob.
                        var pinnedStruct = GCHandle.Alloc(temp, GCHandleType.Pinned);

                        IntPtr pNewChangePasswordRequest = Marshal.AllocCoTaskMem(totalSize);
                        PInvoke.CopyMemory(pNewChangePasswordRequest,
                            pinnedStruct.AddrOfPinnedObject(), (uint)Marshal.SizeOf(typeof(PInvoke.KERB_CHANGEPASSWORD_REQUEST)));

                        var ptempLocation = Marshal.SizeOf(typeof(PInvoke.KERB_CHANGEPASSWORD_REQUEST));

                        // The copy sources are request's own string buffers, and the destination
                        // offsets advance in the same order used when temp's offsets were
                        // assigned. The two sequences must stay in step, or the offsets in the
                        // header would point at the wrong string.
                        PInvoke.CopyMemory(pNewChangePasswordRequest + ptempLocation,
                            request.DomainName.buffer, request.DomainName.Length);
                        ptempLocation += request.DomainName.Length;

                        PInvoke.CopyMemory(pNewChangePasswordRequest + ptempLocation,
                            request.AccountName.buffer, request.AccountName.Length);
                        ptempLocation += request.AccountName.Length;

                        PInvoke.CopyMemory(pNewChangePasswordRequest + ptempLocation,
                            request.OldPassword.buffer, request.OldPassword.Length);
                        ptempLocation += request.OldPassword.Length;

                        PInvoke.CopyMemory(pNewChangePasswordRequest + ptempLocation,
                            request.NewPassword.buffer, request.NewPassword.Length);
                        // The struct and the strings now live in the blob, so the pin and the
                        // strings' own buffers are released.
                        pinnedStruct.Free();
                        request.DomainName.Dispose();
                        request.AccountName.Dispose();
                        request.OldPassword.Dispose();
                        request.NewPassword.Dispose();

                        // Each returned credential is tagged with the id of the Negotiate package,
                        // which the host uses to route the serialization.
                        RetrieveNegotiateAuthPackage(out var negotiateAuthPackage);

                        pcpcs.ulAuthenticationPackage = negotiateAuthPackage;


                        // The same provider GUID literal appears on all three paths that return a
                        // credential, so a change to it has to be made in all three places.
                        pcpcs.clsidCredentialProvider = Guid.Parse("b84ca702-35a8-4e67-8d2a-6c2807b297d3");
                        // The blob is allocated with CoTaskMem and handed to the host through
                        // rgbSerialization. It is not freed here because the host takes ownership.
                        pcpcs.cbSerialization = (uint)totalSize;
                        pcpcs.rgbSerialization = pNewChangePasswordRequest;


                        ppszOptionalStatusText = string.Empty;
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                        return HResultValues.S_OK;
                    }
                    else if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                    {
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                        pcpcs = default;

                        var protectedPassword = string.Empty;
                        // In the unlock scenario the password is first protected if needed, then
                        // packed as an interactive unlock logon for the usage scenario and the
                        // provider's architecture. If the protection step returns false, control
                        // falls through to the final NOT_FINISHED return.
                        if (PInvoke.ProtectIfNecessaryAndCopyPassword(
                            loginResult.Credential.Password, Usage, ref protectedPassword, Provider.Architecture))
                        {
                            Log.Information("ProtectIfNecessaryAndCopyPassword::Success");
                            var packedCredentialLength = 0;
                            var packedCredential = Marshal.AllocCoTaskMem(0);
                            Marshal.FreeCoTaskMem(packedCredential);
                            packedCredential = Marshal.AllocCoTaskMem(packedCredentialLength);
                            // packedCredential and packedCredentialLength are passed by ref, so on
                            // success they hold the packed buffer and its size that are handed to
                            // the host.
                            if (PInvoke.KerbInteractiveUnlockLogonInitAndPack(
                            loginResult.Credential.Domain, loginResult.Credential.UserName,
                            protectedPassword, Usage, ref packedCredential,
                            ref packedCredentialLength, Provider.Architecture))
                            {
                                Log.Information("KerbInteractiveUnlockLogonInitAndPack::Success");

                                ppszOptionalStatusText = string.Empty;
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                RetrieveNegotiateAuthPackage(out var negotiateAuthPackage);

                                pcpcs.ulAuthenticationPackage = negotiateAuthPackage;
                                pcpcs.clsidCredentialProvider = Guid.Parse("b84ca702-35a8-4e67-8d2a-6c2807b297d3");
                                pcpcs.rgbSerialization = packedCredential;
                                pcpcs.cbSerialization = (uint)packedCredentialLength;
                                return HResultValues.S_OK;
                            }
                            else
                            {
                                // A packing failure returns E_FAIL with an error icon. pcpgsr was
                                // already set to RETURN_CREDENTIAL_FINISHED above and pcpcs stays
                                // default.
                                ppszOptionalStatusText = "Failed to pack credentials";
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                return HResultValues.E_FAIL;
                            }
                        }
                    }
                    else
                    {
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                        pcpcs = default;


                        var packedCredentialLength = 0;
                        var packedCredential = Marshal.AllocCoTaskMem(0);
                        // Pack the credentials with domain
                        var userIDDomain = string.IsNullOrEmpty(loginResult.Credential.Domain) ? loginResult.Credential.UserName : $"{loginResult.Credential.Domain}\\{loginResult.Credential.UserName}";
                        // The first call goes out with a zero-length buffer. When it reports
                        // failure, the buffer is reallocated to the size now held in
                        // packedCredentialLength and the call is retried. If the first call
                        // succeeds, control falls through to the final return.
                        if (!PInvoke.CredPackAuthenticationBuffer(0, userIDDomain, loginResult.Credential.Password, packedCredential, ref packedCredentialLength))
                        {
                            Log.Information("CredPackAuthenticationBuffer::Failed");
                            Marshal.FreeCoTaskMem(packedCredential);
                            packedCredential = Marshal.AllocCoTaskMem(packedCredentialLength);
                            if (PInvoke.CredPackAuthenticationBuffer(0, userIDDomain, loginResult.Credential.Password, packedCredential, ref packedCredentialLength))
                            {
                                Log.Information("CredPackAuthenticationBuffer::Succeeded");

                                ppszOptionalStatusText = string.Empty;
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                                RetrieveNegotiateAuthPackage(out var negotiateAuthPackage);

                                pcpcs.ulAuthenticationPackage = negotiateAuthPackage;
                                pcpcs.clsidCredentialProvider = Guid.Parse("b84ca702-35a8-4e67-8d2a-6c2807b297d3");
                                pcpcs.rgbSerialization = packedCredential;
                                pcpcs.cbSerialization = (uint)packedCredentialLength;
                                return HResultValues.S_OK;
                            }
                            else
                            {
                                ppszOptionalStatusText = "Failed to pack credentials";
                                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                return HResultValues.E_FAIL;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from OnLogin or the packing is logged and turned into S_OK with a
                // generic error message, so the host shows text instead of receiving a failing
                // HRESULT.
                Log.Error(ex, "GetSerialization failed");
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                pcpcs = default;
                ppszOptionalStatusText = "Unknown error while logging in. Please contact your system administrator.";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return HResultValues.S_OK;
            }
            finally
            {
                // Runs on every exit, including the early returns, so a later selection never
                // auto-logs on because of a stale flag.
                tryLogin = false;
            }
            // Reached only when no branch returned: after a page change, after a failed password
            // protection on unlock, or after a first pack call that succeeded.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = default;
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return HResultValues.E_NOTIMPL;
        }

        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.Information(LogMethodCall.MethodCall($"Started::ntsStatus::{ntsStatus:X}::ntsSubstatus::{ntsSubstatus:X}"));

            LoginResult result = LoginResult.Unknown;

            // Matches status pairs from the most specific to the least. The ACCOUNT_RESTRICTION
            // cases need a specific substatus, while the cases from STATUS_WRONG_PASSWORD onward
            // ignore the substatus. For example, STATUS_ACCOUNT_RESTRICTION with substatus
            // STATUS_PASSWORD_EXPIRED becomes PasswordExpired, but with any substatus not listed
            // it stays Unknown.
            if (ntsStatus == HResultValues.S_OK && ntsSubstatus == HResultValues.S_OK)
            {
                result = LoginResult.Success;
            }
            else if (ntsStatus == STATUS_LOGON_FAILURE && ntsSubstatus == HResultValues.S_OK)
            {
                result = LoginResult.InvalidCredential;
            }
            else if ((ntsStatus == STATUS_PASSWORD_MUST_CHANGE && ntsSubstatus == HResultValues.S_OK)
                || (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_PASSWORD_EXPIRED))
            {
                result = LoginResult.PasswordExpired;
            }
            else if (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_INVALID_LOGON_HOURS)
            {
                result = LoginResult.InvalidLogonHours;
            }
            else if (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_INVALID_WORKSTATION)
            {
                result = LoginResult.InvalidWorkstation;
            }
            else if (ntsStatus == STATUS_ACCOUNT_RESTRICTION && ntsSubstatus == STATUS_ACCOUNT_DISABLED)
            {
                result = LoginResult.AccountDisabled;
            }
            else if (ntsStatus == STATUS_WRONG_PASSWORD)
            {
                result = LoginResult.PasswordUpdateWrongPassword;
            }
            else if (ntsStatus == STATUS_ILL_FORMED_PASSWORD)
            {
                result = LoginResult.PasswordUpdateIllFormed;
            }
            else if (ntsStatus == STATUS_PASSWORD_RESTRICTION)
            {
                result = LoginResult.PasswordUpdateRestriction;
            }
            else if (ntsStatus == STATUS_NO_SUCH_USER)
            {
                result = LoginResult.NoSuchUser;
            }
            else if (ntsStatus == STATUS_INVALID_SERVER_STATE)
            {
                result = LoginResult.InvalidServerState;
            }
            else if (ntsStatus == STATUS_TIME_DIFFERENCE_AT_DC)
            {
                result = LoginResult.TimeDifferenceAtDC;
            }
            else if (ntsStatus == STATUS_LOGON_TYPE_NOT_GRANTED)
            {
                result = LoginResult.LogonTypeNotGranted;
            }
            else if (ntsStatus == STATUS_TRUSTED_DOMAIN_FAILURE)
            {
                result = LoginResult.TrustedDomainFailure;
            }
            else if (ntsStatus == STATUS_NETLOGON_NOT_STARTED)
            {
                result = LoginResult.NetlogonNotStarted;
            }
            else if (ntsStatus == STATUS_ACCOUNT_EXPIRED)
            {
                result = LoginResult.AccountExpired;
            }
            else if (ntsStatus == STATUS_ACCOUNT_LOCKED_OUT)
            {
                result = LoginResult.AccountLockedOut;
            }
            else if (ntsStatus == STATUS_UNFINISHED_CONTEXT_DELETED)
            {
                result = LoginResult.UnfinishedContextDeleted;
            }
            else if (ntsStatus == STATUS_EXTENDED_ATTRIBUTES_UNAVAILABLE)
            {
                result = LoginResult.UnableToAccessExtendedAttributes;
            }
            else if (ntsStatus == STATUS_NO_LOGON_SERVERS)
            {
                result = LoginResult.NoLogonServers;
            }
            else if (ntsStatus == STATUS_ACCESS_DENIED)
            {
                result = LoginResult.AccessDenied;
            }

            // The status text and icon shown after the attempt come entirely from OnLoginResult,
            // which subclasses may override.
            var statusInfo = this.OnLoginResult(result);
            ppszOptionalStatusText = statusInfo.Text;
            pcpsiOptionalStatusIcon = statusInfo.Icon;
            Log.Information(LogMethodCall.MethodCall($"Finished"));
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Opens an untrusted LSA connection, looks up the package id registered under "Negotiate",
        /// and deregisters the handle again. The int returned is the status of the lookup alone,
        /// because the connect status is overwritten. Callers in this document use only
        /// authPackage.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            IntPtr hLsa;

            uint returnCode = PInvoke.LsaConnectUntrusted(out hLsa);

            // The wrapper is disposed as soon as the lookup returns, so its native string lives
            // only for that call.
            using (var lsaString = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                returnCode = PInvoke.LsaLookupAuthenticationPackage(
                    hLsa, ref lsaString._string, out authPackage);
            }

            PInvoke.LsaDeregisterLogonProcess(hLsa);

            return (int)returnCode;
        }

        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage => Provider.Usage;

        /// <summary>
        /// Passing the current page back to the provider is how a page asks to be shown again with
        /// its updated state.
        /// </summary>
        public void RefreshPage()
        {
            Provider.ChangePage(this);
        }

        public void ChangePage(CredentialPage page)
        {
            Provider.ChangePage(page);
        }

        /// <summary>
        /// Set by TryLogin and consumed by SetSelected and GetSerialization.
        /// </summary>
        private bool tryLogin = false;
        public void TryLogin()
        {
            // The flag is set before the provider call, so it is already true when that call leads
            // to the page being selected.
            tryLogin = true;
            Provider.TryLogin();
        }

        public abstract LoginStructure OnLogin();

        public virtual void OnSelected()
        {
        }

        public virtual void OnDeselected()
        {
        }

        public virtual void OnAdvise()
        {
        }

        public virtual void OnUnadvise()
        {
        }

        /// <summary>
        /// The base mapping from a logon result to what the user sees. Results not listed in the
        /// switch, such as InvalidLogonHours, InvalidWorkstation and AccountDisabled, reach the
        /// default message.
        /// </summary>
        public virtual StatusInfo OnLoginResult(LoginResult result)
        {
            Log.Information(LogMethodCall.MethodCall($"{result}::FromPage::{PageInfo}"));
            switch (result)
            {
                case LoginResult.Success:
                    if (Provider.ChosenCredential != null)
                    {
                        Log.Information(LogMethodCall.MethodCall($"User::{Provider.ChosenCredential.DisplayName}"));
                        // Blocks on the provider's ConnectUser task inside this synchronous COM
                        // call, and its bool result is not checked.
                        var t = this.ConnectUser().Result;
                    }
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                case LoginResult.InvalidCredential:
                    // On the verify-password page a logon failure leaves the page as it is. From
                    // any other page it opens UpdateGateKeeperPasswordPage.
                    if (PageInfo == LoginPages.VERIFY_PASSWORD_PAGE)
                        return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                    else
                        ChangePage(new UpdateGateKeeperPasswordPage(Provider));
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                case LoginResult.NoSuchUser:
                    ChangePage(new UpdateGateKeeperPasswordPage(Provider));
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                case LoginResult.PasswordExpired:
                case LoginResult.PasswordUpdateWrongPassword:
                case LoginResult.PasswordUpdateIllFormed:
                case LoginResult.PasswordUpdateRestriction:
                    // On the verify-password page, when VerifyPassword holds a password different
                    // from the stored one, that password is saved into the chosen credential and
                    // sent through UpdateCredential. VerifyPassword is then cleared so the update
                    // happens once. In every case these results end on ChangeADPasswordPage.
                    if (PageInfo == LoginPages.VERIFY_PASSWORD_PAGE && !string.IsNullOrEmpty(Provider.VerifyPassword) && Provider.VerifyPassword != Provider.ChosenCredential.Credential.Password)
                    {
                        Provider.ChosenCredential.Credential.Password = Provider.VerifyPassword;
                        var newCredential = new System.Net.NetworkCredential(Provider.ChosenCredential.Credential.UserName, Provider.VerifyPassword, Provider.ChosenCredential.Credential.Domain);
                        // Waits synchronously for the update. The Result value is not inspected,
                        // so a failed update still leads to the page change.
                        var res = UpdateCredential(Provider.ChosenCredential.CredentialID, newCredential).Result;
                        Provider.VerifyPassword = null;
                    }
                    ChangePage(new ChangeADPasswordPage(Provider));
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                case LoginResult.NoLogonServers:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "No logon servers available. Please contact your system administrator." };
                case LoginResult.InvalidServerState:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "The server is in an invalid state. Please contact your system administrator." };
                case LoginResult.TimeDifferenceAtDC:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Time difference at domain controller. Please synchronize your system time with the domain controller." };
                case LoginResult.LogonTypeNotGranted:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Logon type not granted. Please contact your system administrator." };
                case LoginResult.AccountLockedOut:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Account locked out. Please wait for the account to be unlocked or contact your system administrator." };
                case LoginResult.UnableToAccessExtendedAttributes:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Unable to access extended attributes. Please contact your system administrator." };
                case LoginResult.TrustedDomainFailure:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Trusted domain failure. Please verify your domain trust relationship." };
                case LoginResult.NetlogonNotStarted:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Netlogon service not started. Please start the Netlogon service or contact your system administrator." };
                case LoginResult.AccountExpired:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Account expired. Please contact your system administrator to renew your account." };
                case LoginResult.UnfinishedContextDeleted:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Unfinished context deleted. Please try logging in again." };
                case LoginResult.AccessDenied:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Access Denied." };
                default:
                    return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Unknown error while logging in. Please contact your system administrator." };
            }
        }

        /// <summary>
        /// Connect and Disconnect do no work, so the host always proceeds without a network connect
        /// step.
        /// </summary>
        public int Connect(IQueryContinueWithStatus pqcws) => HResultValues.S_OK;

        public int Disconnect() => HResultValues.S_OK;

        public async Task<bool> ConnectUser() =>
            await Provider.ConnectUser();

        public async Task<bool> DisconnectUser() =>
            await Provider.DisconnectUser();

        public async Task<bool> ClearFailedLoginAttempts() =>
            await Provider.ClearFailedLoginAttempts();

        /// <summary>
        /// Forwards to the provider, which does the actual update of the stored credential.
        /// </summary>
        public async Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, System.Net.NetworkCredential credential) =>
            await Provider.UpdateCredential(credentialID, credential);

        public void LaunchRegistrationUtility()
        {
            Provider.LaunchRegistrationUtility();
        }

        public void GoToHomePage()
        {
            Provider.GoToHomePage();
        }

        public CredentialPage GetHomePage() =>
            Provider.GetHomePage();

        public void SetDefaultPageLoginScreen()
        {
            Provider.SetDefaultPageLoginScreen();
        }

        public void SetDefaultPageCredUI()
        {
            Provider.SetDefaultPageCredUI();
        }

        public LoginStructure CreateLoginStructure(CPFindCredentialsResponse findCredentialsResponse)
        {
            // Exactly one credential is chosen directly. Any other count, zero included, goes to
            // MultipleCredentialsPage with the full list.
            if (findCredentialsResponse.Credentials.Count == 1)
            {
                Provider.ChosenCredential = findCredentialsResponse.Credentials.FirstOrDefault();
                return this.CreateLoginStructureForChosenCredential();
            }
            else
            {
                return new LoginStructure { NextPage = new MultipleCredentialsPage(Provider, findCredentialsResponse.Credentials) };
            }
        }

        public abstract IEnumerable<CredentialControl> GetControls();
        public abstract LoginPages GetPageInfo();

        public LoginStructure CreateLoginStructureBasedOnResponseCode(CPFindCredentialsResponse findCredentialsResponse)
        {
            // Turns a lookup response code into a LoginStructure for GetSerialization. Most error
            // codes give only status text, which GetSerialization shows without serializing
            // anything.
            switch (findCredentialsResponse.ResponseCode)
            {
                case LoginResponseCode.SUCCESS:
                    return CreateLoginStructure(findCredentialsResponse);
                case LoginResponseCode.BLUETOOTH_NOT_SCANNING_OR_NO_TOKENS_IN_RANGE:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = $"Bluetooth not scanning or no tokens in range",
                        },
                    };
                case LoginResponseCode.USER_OUT_OF_RANGE:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = $"Bring your token closer and try again",
                        },
                    };
                case LoginResponseCode.INVALID_PIN:
                case LoginResponseCode.TAG_NOT_FOUND:
                case LoginResponseCode.DEVICE_NOT_FOUND:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = $"Invalid PIN or device not found",
                        },
                    };
                // These two codes share a case, and the ternaries tell them apart.
                // OFFLINE_LOGIN_DISABLED shows "not currently connected" and moves to
                // GateKeeperLoginPage. OFFLINE_LOGIN_NOT_ALLOWED shows the automatic-login message
                // and stays on the current page.
                case LoginResponseCode.SIGN_IN_HERE_OFFLINE_LOGIN_DISABLED:
                case LoginResponseCode.SIGN_IN_HERE_OFFLINE_LOGIN_NOT_ALLOWED:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = findCredentialsResponse.ResponseCode == LoginResponseCode.SIGN_IN_HERE_OFFLINE_LOGIN_NOT_ALLOWED ? "Automatic login is not allowed here" : "GateKeeper user is not currently connected",
                        },
                        NextPage = findCredentialsResponse.ResponseCode == LoginResponseCode.SIGN_IN_HERE_OFFLINE_LOGIN_DISABLED ? new GateKeeperLoginPage(Provider) : null,
                    };
                case LoginResponseCode.TOKEN_LOCKED:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = $"A different method or device is currently active",
                        },
                    };
                case LoginResponseCode.OFFLINE_LOGIN_DISABLED:
                case LoginResponseCode.NO_VALID_CREDENTIALS:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = findCredentialsResponse.ResponseCode == LoginResponseCode.NO_VALID_CREDENTIALS ? "No Valid Credentials" : "GateKeeper Login is Disabled",
                        },
                    };
                case LoginResponseCode.INVALID_OTP_CODE:
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Invalid OTP Code",
                        },
                    };
                case LoginResponseCode.ACCESS_LOCKED:
                    // A locked account shows only the AccessLockedPage, with no status text.
                    return new LoginStructure { NextPage = new AccessLockedPage(Provider) };
                case LoginResponseCode.IN_RANGE_DELAY:
                    // An empty structure has no page and no credential, so GetSerialization takes
                    // its no-credential branch.
                    return new LoginStructure();
                default:
                    // An unrecognized code shows a generic error and returns the user to the
                    // provider's home page.
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Unknown error in GateKeeper credential provider",
                        },
                        NextPage = GetHomePage(),
                    };
            }
        }

        public LoginStructure CreateLoginStructureForChosenCredential()
        {
            // An expired PIN is checked first, so it takes precedence over RequirePassword. Only a
            // credential with neither flag set is returned for serialization at once.
            if (Provider.ChosenCredential.PINExpired)
            {
                return new LoginStructure { NextPage = new UpdatePINPage(Provider) };
            }
            else if (Provider.ChosenCredential.RequirePassword)
            {
                return new LoginStructure { NextPage = new VerifyPasswordPage(Provider) };
            }
            else
            {
                return new LoginStructure { Credential = Provider.ChosenCredential.Credential };
            }
        }
    }
}
