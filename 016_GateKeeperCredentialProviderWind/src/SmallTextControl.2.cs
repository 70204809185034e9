/*
 * A small-text credential field that keeps its text locally. Setting Text stores the value and
 * sends it through the owner's SetFieldString at this control's page index. The constructor only
 * stores the initial text and raises no event.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class SmallTextControl : CredentialControl
    {
        private string text;

        public SmallTextControl(CredentialPage owner, string text)
            : base(owner, false)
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

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
            }
        }

    }
}
