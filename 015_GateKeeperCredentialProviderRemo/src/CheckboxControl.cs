/*
 * Holds the state and label of a checkbox field on a credential page. Setting either property
 * stores the new value and resends both through the owner's events at the control's page index.
 * internal_CheckedUpdated stores incoming state and raises CheckedChanged without resending it.
 */
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Remote
{
    public class CheckboxControl : CredentialControl
    {
        private string text;
        private bool isChecked;

        public event EventHandler<bool> CheckedChanged;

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
                // Sent as 1 when checked and 0 otherwise, together with the current label.
                Owner.Events.SetFieldCheckbox(Owner, Owner.IndexOf(this), (isChecked ? 1 : 0), text);
            }
        }

        public string Text
        {
            get => text;
            set
            {
                text = value;
                Owner.Events.SetFieldCheckbox(Owner, Owner.IndexOf(this), (isChecked ? 1 : 0), text);
            }
        }
        public void internal_CheckedUpdated(bool value)
        {
            isChecked = value;
            // Runs after the field is updated, so handlers reading Checked see the new value.
            CheckedChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX;
        }
    }
}
