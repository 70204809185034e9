using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents display text to the user. CredUI will display this at the corresponding index in the 
    /// credential page.
    /// </summary>
    public class SmallTextControl : CredentialControl
    {
        /// <summary>
        /// The getter returns this field directly. Only the setter also pushes a value to CredUI.
        /// </summary>
        private string text;

        /// <summary>
        /// Constructor that takes the default Text value.
        /// </summary>
        /// <param name="text">Default Text value.</param>
        public SmallTextControl(CredentialPage owner, string text) : 
            base(owner, false)
        {
            // Only stores the text. Nothing reaches CredUI until Text is assigned later.
            this.text = text;
        }

        /// <summary>
        /// Gets/Sets the Entered Text for this control.
        /// </summary>
        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;

                this.Owner.Events.SetFieldString(this.Owner, this.Owner.IndexOf(this), value);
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
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
            }
        }
        #endregion
    }
}
