/*
 * Large text field on a credential page: CredentialPage.GetStringValue returns its stored text,
 * and setting Text pushes the new value to the logon UI.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
{
    public class LargeTextControl : CredentialControl
    {
        private string text;

        public LargeTextControl(CredentialPage owner, string text)
            : base(owner, false)
        {
            this.text = text;
        }

        public string Text
        {
            get => text;
            set
            {
                text = value;
                // Requires Owner.Events, which is set only between Advise and UnAdvise.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT;
        }
    }
}
