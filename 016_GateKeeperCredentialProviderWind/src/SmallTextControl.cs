/*
 * Read-only small text field, created without focus. Its text is held in a field, and assigning
 * Text also sends the new string to the host through the owner's events, keyed by this control's
 * index in its owner.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class SmallTextControl : CredentialControl
    {
        private string text;

        public SmallTextControl(CredentialPage owner, string text) : base(owner, false)
        {
            this.text = text;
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
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }


        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
    }
}
