/*
 * Wraps a checkbox field on a credential page. It stores the label and checked state locally. Each
 * change made through Checked or Text is sent to the owner's Events by way of SetFieldCheckbox,
 * using this control's index on the page and passing the state as 1 or 0.
 */
using System;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows;

public class CheckboxControl : CredentialControl
{
    private string text;
    private bool isChecked;

    public CheckboxControl(CredentialPage owner, string text, bool isChecked, bool focused = false) : base(owner, focused)
    {
        this.text = text;
        this.isChecked = isChecked;
    }

    public bool Checked
    {
        get => isChecked;
        set
        {
            isChecked = value;
            Owner.Events.SetFieldCheckbox(Owner, Owner.IndexOf(this), isChecked ? 1 : 0, text);
        }
    }

    public string Text
    {
        get => text;
        set
        {
            text = value;
            Owner.Events.SetFieldCheckbox(Owner, Owner.IndexOf(this), isChecked ? 1 : 0, text);
        }
    }

    /// <summary>
    /// Takes a state change from the other direction: it updates the stored value and raises
    /// CheckedChanged, but does not call SetFieldCheckbox as the Checked setter does.
    /// </summary>
    public void internal_CheckedUpdated(bool value)
    {
        isChecked = value;
        CheckedChanged?.Invoke(this, value);
    }

    public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX;

    public event EventHandler<bool> CheckedChanged;
}
