/*
 * A large-text field whose Text setter stores the new value and immediately pushes it to the host
 * through the owner's event sink, using the field ID it currently holds in the owner's list.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class LargeTextControl : CredentialControl
    {
        private string text;

        public LargeTextControl(CredentialPage owner, string text) : base(owner, false)
        {
            this.text = text;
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

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT;
    }
}
