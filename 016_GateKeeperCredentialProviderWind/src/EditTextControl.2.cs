/*
 * Editable text field. Setting Text pushes the value to the host, and host edits arrive through
 * internal_TextUpdated and raise TextChanged. The hint is also used as the field's label.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    public class EditTextControl : CredentialControl
    {
        public event EventHandler<string> TextChanged;

        public EditTextControl(CredentialPage owner, string text, string hint, bool focused = false) : base(owner, focused)
        {
            this.text = text;
            Hint = hint;
        }

        public string Text 
        { 
            get => text; 
            set
            {
                text = value;
                // Sends the value to the host at this control's index in the owner's field list.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public string Hint { get; private set; }

        /// <summary>
        /// Stores an edit made in the host and raises TextChanged without sending the value back to
        /// the host.
        /// </summary>
        public void internal_TextUpdated(string value)
        {
            text = value;
            TextChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT;
        /// <summary>
        /// The hint doubles as the label, so the label the host receives is the hint text.
        /// </summary>
        public override string Label => Hint;

        private string text;
    }
}
