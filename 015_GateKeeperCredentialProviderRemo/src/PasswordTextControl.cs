/*
 * Masked text field that keeps its value locally and pushes values assigned in code to the UI
 * through the owner page's events, at its index in that page's control list. Its hint is used as
 * the field label.
 */
using System;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
{
    public class PasswordTextControl : CredentialControl
    {
        private string text;

        public event EventHandler<string> TextChanged;

        public PasswordTextControl(CredentialPage owner, string text, string hint, bool focused = false) : base(owner, focused)
        {
            this.text = text;
            this.Hint = hint;
        }

        public string Text
        {
            get => text; set
            {
                this.text = value;
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public string Hint { get; private set; }

        /// <summary>
        /// Stores the value without calling SetFieldString, then raises TextChanged with it.
        /// </summary>
        public void internal_TextUpdated(string value)
        {
            this.text = value;
            TextChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT;

        public override string Label => Hint;
    }
}
