/*
 * A masked text entry whose value is held locally and kept in step with the host in both
 * directions. Assigning Text pushes the value to the host field at this control's index.
 * internal_TextUpdated records a value from the host and raises TextChanged without pushing it
 * back. The hint also serves as the field label.
 */
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// An edit control which masks its data entry.
    /// </summary>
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
            get { return this.text; }
            set
            {
                this.text = value;
                this.Owner.Events.SetFieldString(this.Owner, this.Owner.IndexOf(this), value);
            }
        }

        public string Hint { get; private set; }

        /// <summary>
        /// Unlike the Text setter, this does not call SetFieldString. It only updates the local
        /// copy and notifies subscribers.
        /// </summary>
        public void internal_TextUpdated(string value)
        {
            this.text = value;
            this.TextChanged?.Invoke(this, value);
        }

        public override CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get { return CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT; }
        }

        public override string Label
        {
            get { return Hint; }
        }
    }
}
