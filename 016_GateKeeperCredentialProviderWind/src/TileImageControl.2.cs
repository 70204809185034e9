/*
 * A tile-image field holding a bitmap fixed at construction. It has no setter or change event,
 * reports the tile-image field type, and overrides the field state so the image shows in both the
 * selected and the deselected tile.
 */
using System.Drawing;
using CredProvider.NET.Interop2;


namespace GateKeeper.CredentialProvider.Windows
{
    public class TileImageControl : CredentialControl
    {
        private Bitmap image;

        public TileImageControl(CredentialPage owner, Bitmap image)
            : base(owner, false)
        {
            this.image = image;
        }

        public Bitmap Image
        {
            get
            {
                return image;
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE;
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
            }
        }

    }
}
