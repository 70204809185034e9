using CredProvider.NET.Interop2;
using System.Drawing;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents an image to be displayed on the credential page.
    /// </summary>
    public class TileImageControl : CredentialControl
    {
        /// <summary>
        /// The bitmap is held by reference and is neither copied nor disposed here.
        /// </summary>
        private Bitmap image;

        /// <summary>
        /// Constructor that takes the image to be displayed.
        /// </summary>
        /// <param name="image">Image to be displayed.</param>
        public TileImageControl(CredentialPage owner, Bitmap image) : 
            base(owner, false)
        {
            this.image = image;
        }

        /// <summary>
        /// Retrieves the image to be displayed.
        /// </summary>
        public Bitmap Image
        {
            get
            {
                return image;
            }
        }

        #region Overridden Properties.

        /// <summary>
        /// Overridden. See <see cref="CredentialControl.FieldType"/> for documentation.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE;
            }
        }

        /// <summary>
        /// Overridden. See <see cref="CredentialControl.FieldState"/> for documentation.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState
        {
            get
            {
                // Shown whether or not the tile is selected, unlike TileTextControl, which shows
                // only in the deselected tile.
                return _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
            }
        }
        #endregion

    }
}
