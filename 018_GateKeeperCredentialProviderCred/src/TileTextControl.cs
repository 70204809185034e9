using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents a display title to the user. CredUI will display this under the image specified at the 
    /// corresponding index in the credential page above it.
    /// </summary>
    public class TileTextControl : CredentialControl
    {
        private string text;

        /// <summary>
        /// Constructor that takes the default Text value.
        /// </summary>
        /// <param name="text">Default Text value.</param>
        public TileTextControl(CredentialPage owner, string text) : 
            base(owner, false)
        {
            // Only stores the text. Nothing reaches CredUI until Text is assigned later.
            this.text = text;
        }

        /// <summary>
        /// Gets/Sets the Entered Text for this control.
        /// </summary>
        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;

                this.Owner.Events.SetFieldString(this.Owner, this.Owner.IndexOf(this), value);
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
                // Reports the same field type as SmallTextControl. Only the FieldState override
                // below makes it behave differently.
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT;
            }
        }

        /// <summary>
        /// Overridden. See <see cref="CredentialControl.FieldState"/> for documentation.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_STATE FieldState
        {
            get
            {
                // Shown only in the deselected tile, so the title is hidden once the tile is
                // selected.
                return _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE;
            }
        }

        #endregion
    }
}
