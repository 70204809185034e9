/*
 * A clickable command-link field whose text can change at run time. Clicks delivered through
 * internal_Clicked are raised as the Clicked event that pages subscribe to.
 */
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Remote
{
    public class CommandLinkControl : CredentialControl
    {
        private string text;

        public event EventHandler Clicked;

        public CommandLinkControl(CredentialPage owner, string text)
            : base(owner)
        {
            this.text = text;
        }

        public string Text
        {
            get => text;
            set
            {
                text = value;
                // Pushes the new text to the UI at the control's current index on its owner page.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public void internal_Clicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK;
    }

}
