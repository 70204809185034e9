/*
 * Submit button field linked to the control it sits beside; the link is given at construction and
 * can be changed later through Adjacent.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
{
    public class SubmitButtonControl : CredentialControl
    {
        private CredentialControl adjacent;

        public SubmitButtonControl(CredentialPage owner, CredentialControl adjacent) : base(owner, false)
        {
            this.adjacent = adjacent;
        }

        public CredentialControl Adjacent
        {
            get => adjacent; set
            {
                this.adjacent = value;
                // Sends both this button's index and the new adjacent control's index, each looked
                // up in the owner page's control list.
                Owner.Events.SetFieldSubmitButton(Owner, Owner.IndexOf(this), Owner.IndexOf(adjacent));
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON;
    }
}
