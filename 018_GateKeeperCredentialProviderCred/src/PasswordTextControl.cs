using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents a password entry field. CredUI will display this at the corresponding index in the 
    /// credential page.
    /// </summary>
    public class PasswordTextControl : CredentialControl
    {
        /// <summary>
        /// Holds the last value from either the setter or the unmanaged layer. The getter never
        /// reads back from the UI.
        /// </summary>
        private string text;

        /// <summary>
        /// Fires when the correpsonding control has a ui event on it.
        /// </summary>
        public event EventHandler<string> TextChanged;

        /// <summary>
        /// Constructor that takes the default Text value and the hint.
        /// </summary>
        /// <param name="text">Default Text value.</param>
        /// <param name="hint">Hint shown as the field label.</param>
        public PasswordTextControl(CredentialPage owner, string text, string hint, bool focused = false) :
            base(owner, focused)
        {
            this.text = text;
            this.Hint = hint;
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
                text = value;
                
                // Pushes the value to CredUI at this control's current position in the owner's
                // list.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        /// <summary>
        /// Fixed at construction. It is also what CredUI shows as the field label.
        /// </summary>
        public string Hint
        {
            get;
            private set;
        }


        #region Internal Methods.

        /// <summary>
        /// Only ever fired internally, by the unmanaged layer when a text value is updated by the user, or programatically
        /// by an overridden UI. This will never ask the UI to update the text it is displaying to the user.
        /// </summary>
        /// <param name="value">New Text value.</param>
        public void internal_TextUpdated(string value)
        {
            this.text = value;
            // Subscribers hear only about changes from the unmanaged layer. Assigning Text does
            // not raise this event.
            TextChanged?.Invoke(this, value);
        }

        #endregion
        #region Overridden Properties.

        /// <summary>
        /// Overridden. See <see cref="CredentialControl.FieldType"/> for documentation.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT;
            }
        }

        public override string Label
        {
            get
            {
                return this.Hint;
            }
        }
        #endregion
    }
}
