/*
 * Wraps a command link field on a credential page. Setting Text sends the new string to the
 * owner's Events at this control's index, and internal_Clicked raises Clicked for any subscribers.
 */
using System;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows;

public class CommandLinkControl : CredentialControl
{
    private string text;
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
            Owner.Events.SetFieldString(Owner, Owner.IndexOf(this), value);
        }
    }

    public void internal_Clicked() => Clicked?.Invoke(this, EventArgs.Empty);

    public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK;
}
