using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// An edit text control to show in the tiles.
    /// </summary>
    public class EditTextControl : CredentialControl
    {
        private string text;

        /// <summary>
        /// Occurs when the text of the control changes.
        /// </summary>
        public event EventHandler<string> TextChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="EditTextControl"/> class.
        /// </summary>
        public EditTextControl(CredentialPage owner, string text, string hint, bool focused = false) : base(owner, focused)
        {
            this.text = text;
            // Hint is also returned as Label, so it is the caption the host shows for this field.
            Hint = hint;
        }

        /// <summary>
        /// Gets the text.
        /// </summary>
        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
                // The setter pushes the text to the host. Values typed by the user arrive through
                // internal_TextUpdated instead.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        /// <summary>
        /// Gets the hint text.
        /// </summary>
        public string Hint { get; private set; }

        /// <summary>
        /// Internal method to update the text.
        /// </summary>
        public void internal_TextUpdated(string value)
        {
            // This only stores the value and raises TextChanged. It never sends the text back to
            // the host.
            text = value;
            TextChanged?.Invoke(this, value);
        }

        /// <summary>
        /// Gets the type of the field.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType =>
            _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT;

        /// <summary>
        /// Gets the label text for the control.
        /// </summary>
        public override string Label => Hint;
    }
}
