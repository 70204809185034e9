/*
 * Read-only small text label that never takes focus; assigning Text stores the value and sends it
 * to the UI at the control's index in the owner page.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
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
            get => text; set
            {
                this.text = value;
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
    }
}
