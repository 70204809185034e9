/*
 * Submit button field that records which control it sits beside. The constructor only stores that
 * control. Assigning Adjacent later also tells the host, through the owner's events, the indexes
 * of this button and its new neighbour.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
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
            get
            {
                return adjacent;
            }
            set
            {
                this.adjacent = value;
                Owner.Events.SetFieldSubmitButton(Owner, Owner.IndexOf(this), Owner.IndexOf(adjacent));
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON;
    }
}
