/*
 * Tile image field whose bitmap is fixed at construction, with no setter, and shown in both the
 * selected and the deselected tile.
 */
using System.Drawing;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
{
    public class TileImageControl : CredentialControl
    {
        private Bitmap image;
        public TileImageControl(CredentialPage owner, Bitmap image) : base(owner, false)
        {
            this.image = image;
        }

        public Bitmap Image => image;

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE;
        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
    }
}
