/*
 * Implements one tile page of a Windows credential provider. The interface methods the logon UI
 * calls read and write the page's controls, each addressed by its position in the list the
 * subclass builds. GetSerialization turns the subclass's OnLogin result into a page change, a
 * status message, or a packed logon or password-change buffer for the Negotiate package.
 * ReportResult maps the returned status codes to a LoginResult, and OnLoginResult decides what to
 * show next. Navigation, usage scenario, the chosen credential and credential updates all go
 * through the owning GKCP provider, while the tryLogin flag links TryLogin, SetSelected and
 * GetSerialization.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    /// <summary>
    /// Subclasses supply GetControls, GetPageInfo and OnLogin; ClassInterfaceType.None means COM
    /// sees the class only through the interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class CredentialPage : IConnectableCredentialProviderCredential
    {
        /// <summary>
        /// Every field ID the logon UI passes in is an index into this list, so the order
        /// GetControls returns fixes each control's ID.
        /// </summary>
        private readonly List<CredentialControl> _controls;
        private readonly LoginPages _pageInfo;

        /// <summary>
        /// Set by TryLogin and reported as auto-logon by SetSelected; GetSerialization clears it in
        /// its finally block whether or not it succeeds.
        /// </summary>
        private bool tryLogin;

        public CredentialPage(GKCP provider)
        {
            // Provider is assigned before GetControls runs because overrides read
            // Provider.ChosenCredential and Logo while building controls; both abstract calls run
            // inside this base constructor, before any derived constructor body.
            Provider = provider;
            _controls = new List<CredentialControl>(GetControls());
            _pageInfo = GetPageInfo();
        }

        public IReadOnlyList<CredentialControl> Controls => _controls;
        public LoginPages PageInfo => _pageInfo;

        /// <summary>
        /// Gets the Logo to show on the tile
        /// </summary>
        public Bitmap Logo => Provider.Logo;

        /// <summary>
        /// Gets the Icon control for this page
        /// </summary>
        public CredentialControl IconControl => new TileImageControl(this, Logo);

        /// <summary>
        /// Gets the title control for this page
        /// </summary>
        public CredentialControl TitleControl => new TileTextControl(this, "GATEKEEPER");

        /// <summary>
        /// The GKCP provider that owns this page
        /// </summary>
        public GKCP Provider { get; private set; }

        /// <summary>
        /// Null until Advise receives a non-null sink, and null again after UnAdvise; controls that
        /// push updates through it need it set.
        /// </summary>
        public ICredentialProviderCredentialEvents Events { get; private set; }

        public uint IndexOf(CredentialControl control)
        {
            // A control that is not in the list gives -1, which the cast turns into uint.MaxValue
            // rather than an exception.
            return (uint)_controls.IndexOf(control);
        }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Log.Information(LogMethodCall.MethodCall($"{this.PageInfo}"));

            // A null sink leaves any earlier Events in place; the AddRef here is balanced by the
            // Release in UnAdvise.
            if (pcpce != null)
            {
                Events = pcpce;
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
            }

            // OnAdvise runs after Events is stored, so overrides can already push field updates.
            OnAdvise();

            return HResultValues.S_OK;
        }

        /// <summary>
        /// Called while unadvising pcpce.
        /// </summary>
        /// <seealso cref="Advise(ICredentialProviderCredentialEvents)"/>
        public int UnAdvise()
        {
            Log.Information(LogMethodCall.MethodCall($"{this.PageInfo}"));
            if (Events != null)
            {
                // Releases the reference added in Advise before dropping the managed reference.
                Marshal.Release(Marshal.GetIUnknownForObject(Events));
                Events = null;
            }

            OnUnadvise();

            return HResultValues.S_OK;
        }

        /// <summary>
        /// Called when this credential is selected.
        /// </summary>
        /// <param name="pbAutoLogon">If set to 1 (TRUE), the user is logged on automatically. Set pbAutoLogon to 0 if you want a credential to be selected but do not want to automatically logon.</param>
        public int SetSelected(out int pbAutoLogon)
        {
            // OnSelected runs first, so an override that calls TryLogin still affects the
            // pbAutoLogon value set below.
            OnSelected();

            pbAutoLogon = tryLogin ? 1 : 0;
            Log.Information(LogMethodCall.MethodCall($"{this.PageInfo}"));
            return HResultValues.S_OK;
        }

        /// <summary>
        /// This is called when the specified credential is deselected.
        /// </summary>
        public int SetDeselected()
        {
            OnDeselected();
            Log.Information(LogMethodCall.MethodCall($"{this.PageInfo}"));
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Both states come straight from the control at that index; the page keeps no separate
        /// field-state table.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // Field IDs index _controls directly, so an ID outside the list throws instead of
            // returning an HResultValues.
            pcpfis = _controls[(int)dwFieldID].FieldInteractiveState;
            pcpfs = _controls[(int)dwFieldID].FieldState;

            return HResultValues.S_OK;
        }

        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            // Only the six text-bearing control types answer; the checks are exclusive, so the
            // first matching type supplies the text.
            var control = _controls[(int)dwFieldID];

            if (control is TileTextControl txt1)
            {
                ppsz = txt1.Text;
            }
            else if (control is SmallTextControl txt2)
            {
                ppsz = txt2.Text;
            }
            else if (control is LargeTextControl txt3)
            {
                ppsz = txt3.Text;
            }
            else if (control is CommandLinkControl txt4)
            {
                ppsz = txt4.Text;
            }
            else if (control is EditTextControl txt5)
            {
                ppsz = txt5.Text;
            }
            else if (control is PasswordTextControl txt6)
            {
                ppsz = txt6.Text;
            }
            else
            {
                // Other controls get an empty string with E_NOTIMPL, the same fallback the other
                // getters and setters below use.
                ppsz = string.Empty;
                return HResultValues.E_NOTIMPL;
            }

            return HResultValues.S_OK;
        }

        /// <summary>
        /// Gets the bitmap value for the specified field.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            var control = _controls[(int)dwFieldID];

            if (control is TileImageControl image)
            {
                Bitmap bm = image.Image;
                // Each call creates a new GDI bitmap handle from the image and hands it out
                // through phbmp; a control without an image yields a zero handle but still S_OK.
                phbmp = bm != null ? bm.GetHbitmap() : IntPtr.Zero;
                return HResultValues.S_OK;
            }

            phbmp = IntPtr.Zero;
            return HResultValues.E_NOTIMPL;
        }

        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            var control = _controls[(int)dwFieldID];

            if (control is CheckboxControl chk)
            {
                ppszLabel = chk.Text;
                // Checked maps to the interface's integer BOOL: true becomes 1, false 0.
                pbChecked = chk.Checked ? 1 : 0;
                return HResultValues.S_OK;
            }

            ppszLabel = string.Empty;
            pbChecked = 0;
            return HResultValues.E_NOTIMPL;
        }

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            var control = _controls[(int)dwFieldID];

            if (control is SubmitButtonControl btn)
            {
                // The button reports the field ID of its adjacent control; in VerifyPasswordPage
                // that is the password box at index 4.
                pdwAdjacentTo = IndexOf(btn.Adjacent);
                return HResultValues.S_OK;
            }

            pdwAdjacentTo = 0;
            return HResultValues.E_NOTIMPL;
        }

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            var control = _controls[(int)dwFieldID];

            if (control is ComboBoxControl combo)
            {
                pcItems = (uint)combo.Count;
                pdwSelectedItem = (uint)combo.SelectedIndex;
                return HResultValues.S_OK;
            }

            pcItems = 0;
            pdwSelectedItem = 0;
            return HResultValues.E_NOTIMPL;
        }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            var control = _controls[(int)dwFieldID];

            if (control is ComboBoxControl combo)
            {
                ppszItem = combo.Get((int)dwItem);
                return HResultValues.S_OK;
            }
            ppszItem = string.Empty;
            return HResultValues.E_NOTIMPL;
        }

        public int SetStringValue(uint dwFieldID, string psz)
        {
            var control = _controls[(int)dwFieldID];

            if (control is EditTextControl editControl)
            {
                // User input arrives through internal_TextUpdated rather than the Text property;
                // only edit and password controls accept text from the UI.
                editControl.internal_TextUpdated(psz);
                return HResultValues.S_OK;
            }
            else if (control is PasswordTextControl passControl)
            {
                passControl.internal_TextUpdated(psz);
                return HResultValues.S_OK;
            }

            return HResultValues.E_NOTIMPL;
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            var control = _controls[(int)dwFieldID];

            if (control is CheckboxControl chk)
            {
                // Any nonzero bChecked counts as checked, so 1 and -1 both give true.
                chk.internal_CheckedUpdated(bChecked == 0 ? false : true);
                return HResultValues.S_OK;
            }

            return HResultValues.E_NOTIMPL;
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            var control = _controls[(int)dwFieldID];

            if (control is ComboBoxControl combo)
            {
                combo.internal_SelectedIndexUpdated((int)dwSelectedItem);
                return HResultValues.S_OK;
            }
            return HResultValues.E_NOTIMPL;
        }

        public int CommandLinkClicked(uint dwFieldID)
        {
            var control = _controls[(int)dwFieldID];

            if (control is CommandLinkControl link)
            {
                // Runs the control's click handling, such as the Home link's GoToHomePage
                // subscription in the password pages.
                link.internal_Clicked();

                return HResultValues.S_OK;
            }

            return HResultValues.E_NOTIMPL;
        }

        /// <summary>
        /// Gets the serialization information for the credential.
        /// </summary>
        public int GetSerialization(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.Information(LogMethodCall.MethodCall($"{this.PageInfo}::{this.Usage}"));
            try
            {
                // The subclass builds the outcome, and the branches below are tried in this order:
                // next page, missing credential, password change, workstation unlock, then
                // ordinary logon.
                var result = this.OnLogin();
                if(result.NextPage != null)
                {
                    // A page change returns nothing here: control leaves the if chain and reaches
                    // the not-finished response after the finally block.
                    ChangePage(result.NextPage);
                }
                else if(result.Credential == null || string.IsNullOrEmpty(result.Credential.UserName))
                {
                    // No credential or no user name ends the attempt without logging on and shows
                    // the status text and icon the page put in StatusInfo, such as a validation
                    // error from OnLogin.
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    ppszOptionalStatusText = result.StatusInfo.Text;
                    pcpsiOptionalStatusIcon = result.StatusInfo.Icon;
                    return HResultValues.S_OK;
                }
                else if (!string.IsNullOrEmpty(result.UpdatedPassword))
                {
                    // This check comes before the usage scenario, so a result carrying
                    // UpdatedPassword takes the password-change path even when unlocking.
                    Log.Information("UpdatePassword");
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                    // The request's string fields are rewritten below as offsets into one
                    // contiguous buffer laid out as the struct first, then the domain, account,
                    // old password and new password bytes.
                    PInvoke.KERB_CHANGEPASSWORD_REQUEST request = new PInvoke.KERB_CHANGEPASSWORD_REQUEST
                    {
                        AccountName = new PInvoke.UNICODE_STRING(result.Credential.UserName),
                        DomainName = new PInvoke.UNICODE_STRING(result.Credential.Domain),
                        OldPassword = new PInvoke.UNICODE_STRING(result.Credential.Password),
                        NewPassword = new PInvoke.UNICODE_STRING(result.UpdatedPassword),
                        Impersonating = 0,
                        MessageType = PInvoke.KERB_PROTOCOL_MESSAGE_TYPE.KerbChangePasswordMessage
                    };

                    // Offsets are measured from the blob start. For example, if the struct took 40
                    // bytes and the domain 10, the domain starts at 40 and the account at 50, and
                    // offset ends at the total blob size.
                    int offset = Marshal.SizeOf(typeof(PInvoke.KERB_CHANGEPASSWORD_REQUEST));
                    // temp receives the offset values while request's buffers remain the copy
                    // sources used below.
                    var temp = request;

                    // Use an auto-incrementing buffer to calculate the appropriate offset into the
                    // Authentication Blob for each of our data structures
                    temp.DomainName.buffer = new IntPtr(offset);
                    offset += request.DomainName.Length;

                    temp.AccountName.buffer = new IntPtr(offset);
                    offset += request.AccountName.Length;

                    temp.OldPassword.buffer = new IntPtr(offset);
                    offset += request.OldPassword.Length;

                    temp.NewPassword.buffer = new IntPtr(offset);
                    offset += request.NewPassword.Length;

                    /* 
                     * Allocate System (unmanaged) memory and use it to store our buffer
                     * in preparation for sending to the Negotiate package
                     */
                    GCHandle pinnedPackage = GCHandle.Alloc(temp, GCHandleType.Pinned);
                    // offset now equals the struct size plus all four string lengths, which is
                    // exactly what the copies below fill.
                    IntPtr authBuffer = Marshal.AllocCoTaskMem(offset);

                    /* Starting to create the blob. First, update the memory location with our KERB struct */
                    PInvoke.CopyMemory(authBuffer, pinnedPackage.AddrOfPinnedObject(), (uint)Marshal.SizeOf(typeof(PInvoke.KERB_CHANGEPASSWORD_REQUEST)));
                    // The pinned handle is freed only after the struct bytes have been copied out
                    // of it.
                    pinnedPackage.Free();

                    /* Add the username, password and domain at the memory locations specified earlier */
                    int iterationOffset = Marshal.SizeOf(typeof(PInvoke.KERB_CHANGEPASSWORD_REQUEST));

                    // The copy order must match the offset order above (domain, account, old
                    // password, new password); changing one step would point the struct's fields
                    // at the wrong strings.
                    PInvoke.CopyMemory(authBuffer + iterationOffset, request.DomainName.buffer, request.DomainName.Length);
                    iterationOffset += request.DomainName.Length;

                    PInvoke.CopyMemory(authBuffer + iterationOffset, request.AccountName.buffer, request.AccountName.Length);
                    iterationOffset += request.AccountName.Length;

                    PInvoke.CopyMemory(authBuffer + iterationOffset, request.OldPassword.buffer, request.OldPassword.Length);
                    iterationOffset += request.OldPassword.Length;

                    PInvoke.CopyMemory(authBuffer + iterationOffset, request.NewPassword.buffer, request.NewPassword.Length);
                    /* The blob has been completed and we're ready to send it to LSA! */
                    // The strings now live in the blob, so their own buffers are freed.
                    request.DomainName.Dispose();
                    request.AccountName.Dispose();
                    request.OldPassword.Dispose();
                    request.NewPassword.Dispose();

                    /* Ask LSA for the logon package number */
                    RetrieveNegotiateAuthPackage(out uint authPackage);

                    // Negotiate's package number, the provider's class ID and the blob with its
                    // full length form the returned serialization; the blob memory comes from
                    // AllocCoTaskMem.
                    pcpcs.ulAuthenticationPackage = authPackage;
                    pcpcs.clsidCredentialProvider = new Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d3");
                    pcpcs.cbSerialization = (uint)offset;
                    pcpcs.rgbSerialization = authBuffer;

                    ppszOptionalStatusText = string.Empty;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                    return HResultValues.S_OK;
                }
                else if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                {
                    // Unlock packs a protected copy of the password into a Kerberos unlock logon
                    // buffer instead of using CredPackAuthenticationBuffer.
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    var protectedPassword = string.Empty;
                    // If protecting the password fails, neither inner branch returns and control
                    // falls through to the not-finished response at the end.
                    if (PInvoke.ProtectIfNecessaryAndCopyPassword(result.Credential.Password, Usage, ref protectedPassword, GenericHelper.GetOSArchitecture()))
                    {
                        Log.Information("ProtectIfNecessaryAndCopyPassword::Success");
                        var cb = 0;

                        // rgb and cb go to the packing helper by ref, and whatever pointer and
                        // size it leaves there become rgbSerialization and cbSerialization.
                        var rgb = Marshal.AllocCoTaskMem(0);
                        Marshal.FreeCoTaskMem(rgb);
                        rgb = Marshal.AllocCoTaskMem(cb);

                        if (PInvoke.KerbInteractiveUnlockLogonInitAndPack(result.Credential.Domain, result.Credential.UserName, protectedPassword, Usage, ref rgb, ref cb, GenericHelper.GetOSArchitecture()))
                        {
                            Log.Information("KerbInteractiveUnlockLogonInitAndPack::Success");
                            ppszOptionalStatusText = string.Empty;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                            RetrieveNegotiateAuthPackage(out uint authPackage);

                            pcpcs.ulAuthenticationPackage = authPackage;
                            pcpcs.clsidCredentialProvider = new Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d3");
                            pcpcs.rgbSerialization = rgb;
                            pcpcs.cbSerialization = (uint)cb;

                            return HResultValues.S_OK;
                        }
                        else
                        {
                            ppszOptionalStatusText = "Failed to pack credentials";
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                            return -2147467259;
                        }
                    }
                }
                else
                {
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    // Ordinary logon uses the two-call pattern of CredPackAuthenticationBuffer: a
                    // first call with an empty buffer fails and reports the needed size in
                    // authPackageSize, then a second call fills a buffer of that size.
                    int authPackageSize = 0;
                    // First get the size of the authentication buffer to allocate
                    IntPtr authPackage = Marshal.AllocCoTaskMem(0);

                    /* Windows can accept either DOMAIN\USER or USER@DOMAIN formats.
                     * Assembling the string this way allows us to accept input either way in the username field. */
                    string strDomainUsername = string.IsNullOrEmpty(result.Credential.Domain) ? result.Credential.UserName : result.Credential.Domain + "\\" + result.Credential.UserName;

                    // For example, domain CORP and user alice give CORP\alice, while an empty
                    // domain passes the user name unchanged. If this first call succeeds, neither
                    // inner branch runs and the method ends with the not-finished response.
                    if (!PInvoke.CredPackAuthenticationBuffer(0, strDomainUsername, result.Credential.Password, authPackage, ref authPackageSize))
                    {
                        Log.Information("CredPackAuthenticationBuffer::Failed");
                        // Allocate the correct size of buffer
                        Marshal.FreeCoTaskMem(authPackage);
                        // authPackageSize now holds the size the first call reported.
                        authPackage = Marshal.AllocCoTaskMem(authPackageSize);

                        /* Retrieve the serialized credential info that we're going to pass to LSA.
                         * We will later hand this pointer to Windows to allow us to logon. */
                        if (PInvoke.CredPackAuthenticationBuffer(0, strDomainUsername, result.Credential.Password, authPackage, ref authPackageSize))
                        {
                            Log.Information("CredPackAuthenticationBuffer::Succeeded");
                            ppszOptionalStatusText = string.Empty;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                            RetrieveNegotiateAuthPackage(out uint authPackage1);

                            pcpcs.ulAuthenticationPackage = authPackage1;
                            pcpcs.clsidCredentialProvider = new Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d3");
                            pcpcs.rgbSerialization = authPackage;
                            pcpcs.cbSerialization = (uint)authPackageSize;

                            return HResultValues.S_OK;
                        }
                        else
                        {
                            ppszOptionalStatusText = "Failed to pack credentials";
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                            return -2147467259;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, and the attempt then ends with the
                // not-finished response below.
                Log.Error(ex, "GetSerialization failed");
            }
            finally
            {
                // Runs on every exit, including the successful returns, so auto-logon is requested
                // only once per TryLogin.
                tryLogin = false;
            }

            // Reached after a page change, an exception, or a packing path that did not return;
            // the logon UI is told no credential is ready yet.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return -2147467263;
        }

        /// <summary>
        /// Reports the result of the serialization.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.Information(LogMethodCall.MethodCall($"Started::ntsStatus::{ntsStatus}::ntsSubstatus::{ntsSubstatus}"));
            // Status pairs that match no branch stay Unknown and get the generic failure text from
            // OnLoginResult; for example, ntsStatus 0 with ntsSubstatus 0 maps to Success.
            var result = LoginResult.Unknown;
            if (ntsStatus == 0 && ntsSubstatus == 0)
            {
                result = LoginResult.Success;
            }
            else if (ntsStatus == -1073741715 && ntsSubstatus == 0)
            {
                result = LoginResult.InvalidCredential;
            }
            else if (ntsStatus == -1073741276 || (ntsStatus == -1073741714 && ntsSubstatus == -1073741711))
            {
                // PasswordExpired matches either one status on its own or a status/substatus pair;
                // the three password-update results further down depend on ntsStatus only.
                result = LoginResult.PasswordExpired;
            }
            else if (ntsStatus == -1073741714 && ntsSubstatus == -1073741713)
            {
                result = LoginResult.InvalidLogonHours;
            }
            else if (ntsStatus == -1073741714 && ntsSubstatus == -1073741712)
            {
                result = LoginResult.InvalidWorkstation;
            }
            else if (ntsStatus == -1073741714 && ntsSubstatus == -1073741710)
            {
                result = LoginResult.AccountDisabled;
            }
            else if (ntsStatus == -1073741718)
            {
                result = LoginResult.PasswordUpdateWrongPassword;
            }
            else if (ntsStatus == -1073741717)
            {
                result = LoginResult.PasswordUpdateIllFormed;
            }
            else if (ntsStatus == -1073741716)
            {
                result = LoginResult.PasswordUpdateRestriction;
            }

            // The page's OnLoginResult, which subclasses may override, chooses the status text and
            // may switch pages.
            var statusInfo = OnLoginResult(result);
            ppszOptionalStatusText = statusInfo.Text;
            pcpsiOptionalStatusIcon = statusInfo.Icon;
            Log.Information(LogMethodCall.MethodCall("Finished"));
            return HResultValues.S_OK;
        }

        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            // Longwinded but necessary!
            // LsaLookupAuthenticationPackage() needs to be given a STRING that points
            // at an *ANSI* string buffer, so we have to do the conversion manually
            uint status = PInvoke.LsaConnectUntrusted(out IntPtr lsaHandle);

            // The wrapper is disposed right after the lookup, so the converted string lives only
            // for that call.
            using (PInvoke.LsaStringWrapper negotiateLsaString = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                status = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref negotiateLsaString._string, out authPackage);
            }

            // The untrusted handle is released before returning; the returned status is the
            // lookup's, because the connect status is overwritten.
            PInvoke.LsaDeregisterLogonProcess(lsaHandle);

            return (int)status;
        }

        #region Extra Properties and Methods
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage
        {
            get
            {
                // Read from the provider on every access, so it follows the provider's current
                // scenario.
                return Provider.Usage;
            }
        }

        public void RefreshPage()
        {
            // Passing the current page asks the provider to show it again.
            Provider.ChangePage(this);
        }

        public void ChangePage(CredentialPage page)
        {
            Provider.ChangePage(page);
        }

        public void TryLogin()
        {
            // The flag is raised before the provider is asked to log on, so it is already set if
            // SetSelected is called during Provider.TryLogin.
            tryLogin = true;
            Provider.TryLogin();
        }
        #endregion

        #region Virtual Methods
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
        /// Default reaction to ReportResult; each case returns the status text shown to the user.
        /// </summary>
        public virtual StatusInfo OnLoginResult(LoginResult result)
        {
            Log.Information(LogMethodCall.MethodCall($"{result}"));
            switch (result)
            {
                case LoginResult.Success:
                    {
                        if (Provider.ChosenCredential != null)
                        {
                            // This branch depends on Provider.UpdatedPassword, not on
                            // LoginStructure.UpdatedPassword.
                            if(!string.IsNullOrEmpty(Provider.UpdatedPassword))
                            {
                                Log.Information(LogMethodCall.MethodCall("UpdatingPasssword::" + Provider.ChosenCredential.Credential.Domain + "\\" + Provider.ChosenCredential.Credential.UserName));
                                var credential = new NetworkCredential(Provider.ChosenCredential.Credential.UserName, Provider.UpdatedPassword, Provider.ChosenCredential.Credential.Domain);
                                // Blocks on the update, then stores the new credential on the
                                // chosen entry and clears UpdatedPassword so a later success does
                                // not repeat the update. Finally it moves to AttemptToLoginPage
                                // with the new credential.
                                var updateResult = UpdateCredential(Provider.ChosenCredential.CredentialID, credential).Result;
                                Provider.ChosenCredential.Credential = credential;
                                Provider.UpdatedPassword = null;
                                this.ChangePage(new AttemptToLoginPage(this.Provider, new LoginStructure { Credential = Provider.ChosenCredential.Credential }));
                            }
                            else
                            {
                                Log.Information(LogMethodCall.MethodCall("User::" + Provider.ChosenCredential.DisplayName));
                            }
                        }
                        return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                    }
                case LoginResult.InvalidCredential:
                    {
                        // A rejected credential sends the user to UpdatePasswordPage to correct
                        // the stored user name, domain and password.
                        this.ChangePage(new UpdatePasswordPage(Provider));
                        return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                    }
                case LoginResult.PasswordExpired:
                case LoginResult.PasswordUpdateWrongPassword:
                case LoginResult.PasswordUpdateIllFormed:
                case LoginResult.PasswordUpdateRestriction:
                    {
                        // Expired passwords and failed password changes all go to
                        // ChangePasswordPage.
                        ChangePage(new ChangePasswordPage(this.Provider));
                        return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
                    }
                default:
                    {
                        // Unknown and the remaining results show an error icon with a fixed
                        // message.
                        return new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Failed to Login" };
                    }
            }
        }
        #endregion

        #region Abstract
        /// <summary>
        /// Builds the login result for this page
        /// </summary>
        public abstract LoginStructure OnLogin();
        #endregion
        #region Abstract
        /// <summary>
        /// Generates a list of Credential Controls
        /// </summary>
        public abstract IEnumerable<CredentialControl> GetControls();

        public abstract LoginPages GetPageInfo();
        #endregion

        #region IConnectableCredentialProviderCredential
        /// <summary>
        /// Connect and Disconnect do no work and always report success.
        /// </summary>
        public int Connect(IQueryContinueWithStatus pqcws)
        {
            return HResultValues.S_OK;
        }

        public int Disconnect()
        {
            return HResultValues.S_OK;
        }
        #endregion

        #region GateKeeper Extra Methods
        public async Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential)
        {
            // Delegates to the provider; the callers in this file block on .Result.
            return await Provider.UpdateCredential(credentialID, credential);
        }

        public void GoToHomePage()
        {
            Provider.GoToHomePage();
        }

        public void SetDefaultPageCredUIOrRemote()
        {
            // Delegates to the provider's SetDefaultPageRemoteLogin.
            Provider.SetDefaultPageRemoteLogin();
        }

        #endregion
    }
}
