/*
 * A checkbox field on a credential page that keeps its own checked state and label. Setting either
 * property from code pushes both to the owner's event sink, while internal_CheckedUpdated records
 * an incoming value and raises CheckedChanged.
 */
using CredProvider.NET.Interop2;
using System;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public class CheckboxControl : CredentialControl
    {
        string text;
        bool isChecked;

        public event EventHandler<bool> CheckedChanged;

        public CheckboxControl(CredentialPage owner, string text, bool isChecked, bool focused = false)
            : base(owner, focused)
        {
            this.text = text;
            this.isChecked = isChecked;
        }

        public bool Checked
        {
            get
            {
                return isChecked;
            }
            set
            {
                this.isChecked = value;

                // Sends the state as 1 or 0 with the current label, keyed by this control's index
                // within its owner page.
                this.Owner.Events.SetFieldCheckbox(this.Owner, this.Owner.IndexOf(this), isChecked ? 1 : 0, text);
            }
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                this.text = value;

                this.Owner.Events.SetFieldCheckbox(this.Owner, this.Owner.IndexOf(this), isChecked ? 1 : 0, text);
            }
        }

        /// <summary>
        /// Only stores the value and notifies listeners, without calling back into Events as the
        /// Checked setter does.
        /// </summary>
        public void internal_CheckedUpdated(bool value)
        {
            this.isChecked = value;

            CheckedChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX;
            }
        }
    }
}
