/*
 * Clickable link field. It is never created focused, it pushes text changes to the host, and it
 * raises Clicked when the host reports a click.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    public class CommandLinkControl : CredentialControl
    {
        public event EventHandler Clicked;

        public CommandLinkControl(CredentialPage owner, string text) : base(owner, false)
        {
            this.text = text;
        }

        public string Text
        {
            get => text;
            set
            {
                text = value;
                // Pushes the new text to the host at this control's index in the owner's field
                // list.
                Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
            }
        }

        public void internal_Clicked() => Clicked?.Invoke(this, EventArgs.Empty);

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK;

        private string text;
    }
}
