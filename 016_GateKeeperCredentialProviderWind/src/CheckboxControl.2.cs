/*
 * Checkbox field whose state and label are mirrored to the credential host. Setting Checked or
 * Text from code pushes the new state through Owner.Events. Changes reported by the host arrive
 * through internal_CheckedUpdated, which raises CheckedChanged.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProvider.Windows
{
    public class CheckboxControl : CredentialControl
    {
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
                // Sends the state as 1 or 0 together with the label, at this control's index in
                // the owner's field list.
                Owner.Events.SetFieldCheckbox(Owner, Owner.IndexOf(this), (int)(isChecked ? 1u : 0u), text);
            } 
        }

        public string Text
        { 
            get => text; 
            set 
            { 
                text = value;
                Owner.Events.SetFieldCheckbox(Owner, Owner.IndexOf(this), (int)(isChecked ? 1u : 0u), text);
            } 
        }

        /// <summary>
        /// For changes coming from the host. It updates the local state and raises CheckedChanged
        /// without calling back into Owner.Events, so the host's change is not sent back to it.
        /// </summary>
        public void internal_CheckedUpdated(bool value)
        {
            isChecked = value;
            CheckedChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX;

        private string text;
        private bool isChecked;
    }
}
