/*
 * Text field for the collapsed tile. It reports the small-text field type, but its state override
 * makes the host show it only while the tile is deselected. Assigning Text stores the string and
 * pushes it to the host through the owner's events, keyed by this control's index.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class TileTextControl : CredentialControl
    {
        private string text;

        public TileTextControl(CredentialPage owner, string text) : base(owner, false)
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

        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE;
    }
}
