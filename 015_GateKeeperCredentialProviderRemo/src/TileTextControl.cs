/*
 * Small text field shown only on the deselected tile; assigning Text stores the value and sends it
 * to the UI at the control's index in the owner page.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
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
            get => text; set
            {
                this.text = value;
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        /// <summary>
        /// Uses the same field type as SmallTextControl; the deselected-tile state below is what
        /// sets this control apart.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;

        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE;
    }
}
