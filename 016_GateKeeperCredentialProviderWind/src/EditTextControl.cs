/*
 * Represents an edit-text field. Its Text setter pushes the value to the tile through
 * Owner.Events, while internal_TextUpdated records a value without pushing it back and raises
 * TextChanged.
 */
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    public class EditTextControl : CredentialControl
    {
        private string text;

        public event EventHandler<string> TextChanged;

        public EditTextControl(CredentialPage owner, string text, string hint, bool focused = false) : base(owner, focused)
        {
            this.text = text;
            Hint = hint;
        }

        public string Text { get { return text; } set { text = value; Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value); } }
        public string Hint { get; private set; }

        // NOT INTENDED TO BE USED BY API USERS, EVEN THOUGH IT'S EXIST
        public void internal_TextUpdated(string value) { text = value; TextChanged?.Invoke(this, value); }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT;

        /// <summary>
        /// The hint given at construction becomes the field's label.
        /// </summary>
        public override string Label => Hint;
    }
}
