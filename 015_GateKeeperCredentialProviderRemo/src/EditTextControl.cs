/*
 * An editable text field that holds its current text and hint. Text set from code is pushed to the
 * UI. Edits typed in the UI arrive through internal_TextUpdated, which stores them and raises
 * TextChanged without sending them back. The hint also serves as the field's label.
 */
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Remote
{
   public class EditTextControl : CredentialControl
   {
        private string text;

        public event EventHandler<string> TextChanged;

        public EditTextControl(CredentialPage owner, string text, string hint, bool focused = false)
            : base(owner, focused)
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
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public string Hint { get; private set; }

        public void internal_TextUpdated(string value)
        {
            text = value;
            TextChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT;

        public override string Label => Hint;
      }
}
