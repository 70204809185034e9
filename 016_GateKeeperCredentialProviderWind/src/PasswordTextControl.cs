/*
 * Masked password field for a credential page. It keeps its text locally and reports itself to the
 * host as a password field labelled by its hint. Assigning Text from code pushes the value to the
 * host through the owner's events. internal_TextUpdated instead records a value coming in and
 * raises TextChanged without pushing anything back.
 */
using System;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class PasswordTextControl : CredentialControl
    {
        private string text;

        public PasswordTextControl(CredentialPage owner, string text, string hint, bool focused = false) : base(owner, focused)
        {
            this.text = text;
            this.Hint = hint;
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
                // The field is addressed by this control's index within its owner.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public string Hint { get; private set; }

        public event EventHandler<string> TextChanged;

        public void internal_TextUpdated(string value)
        {
            text = value;
            TextChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT;

        public override string Label => Hint;
    }
}
