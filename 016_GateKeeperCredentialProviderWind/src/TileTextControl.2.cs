/*
 * A tile caption field. It stores its text and sends each later change through the owner's
 * SetFieldString at its page index; unlike the constructor, only the setter raises that event.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class TileTextControl : CredentialControl
    {
        private string text;

        public TileTextControl(CredentialPage owner, string text)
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
                // Reported as small text, the same field type as SmallTextControl; the
                // deselected-tile-only field state below is what sets the two apart.
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE;
            }
        }
    }
}
