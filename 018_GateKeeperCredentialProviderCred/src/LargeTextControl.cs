using System;
using System.Runtime.Serialization.Json;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public class LargeTextControl : CredentialControl
    {
        /// <summary>
        /// Sets the value of the text for the tile.
        /// </summary>
        public string Text
        {
            get { return text; }
            // Setting Text pushes the value to Windows through Owner.Events, so the owner must be
            // advised. The constructor only stores the value.
            set
            {
                text = value;
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        private string text;

        public LargeTextControl(CredentialPage owner, string text) : base(owner, false)
        {
            this.text = text;
        }

        /// <summary>
        /// The field type of the tile: CPTF_LARGE_TEXT
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT;

    }
}
