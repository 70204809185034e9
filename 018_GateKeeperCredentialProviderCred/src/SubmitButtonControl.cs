using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents a submit button on the credential page. Will submit the credential page.
    /// </summary>
    public class SubmitButtonControl : CredentialControl
    {
        /// <summary>
        /// The field this button sits beside in CredUI. It is linked by index, not by reference.
        /// </summary>
        private CredentialControl adjacent;

        /// <summary>
        /// Constructor that takes an adjacent credential control.
        /// </summary>
        /// <param name="adjacent">The credential control this button satisfies.</param>
        public SubmitButtonControl(CredentialPage owner, CredentialControl adjacent) : 
            base(owner, false)
        {
            // Only stores the reference. The link is sent to CredUI only when Adjacent is
            // reassigned.
            this.adjacent = adjacent;
        }

        /// <summary>
        /// Gets/Sets the credential control this buttin satisfies.
        /// </summary>
        public CredentialControl Adjacent
        {
            get
            {
                return this.adjacent;
            }
            set
            {
                this.adjacent = value;
                // Both indexes are looked up at call time, so the button and the new adjacent
                // control should both be on the owner's page by then.
                this.Owner.Events.SetFieldSubmitButton(this.Owner, this.Owner.IndexOf(this), this.Owner.IndexOf(this.adjacent));
            }
        }

        #region Overridden Properties.

        /// <summary>
        /// Overridden. See <see cref="CredentialControl.FieldType"/> for documentation.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON;
            }
        }
        #endregion

    }
}
