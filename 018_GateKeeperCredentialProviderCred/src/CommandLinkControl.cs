using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A command link control to show in the tiles.
    /// </summary>
    public class CommandLinkControl : CredentialControl
    {
        private string text;

        /// <summary>
        /// occurs when the command link is clicked.
        /// </summary>
        public event EventHandler Clicked;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLinkControl"/> class.
        /// </summary>
        public CommandLinkControl(CredentialPage owner, string text) : base(owner)
        {
            this.text = text;
        }

        /// <summary>
        /// Gets or sets the text of the control.
        /// </summary>
        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
                // The host field is found by this control's index in its owner, so changing the
                // text only works once the control is in the owner's list.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        /// <summary>
        /// Internal method to raise the clicked event.
        /// </summary>
        public void internal_Clicked()
        {
            // This is raised when the host reports a click. With no subscriber it does nothing.
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets the type of the field.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType =>
            _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK;

    }
}
