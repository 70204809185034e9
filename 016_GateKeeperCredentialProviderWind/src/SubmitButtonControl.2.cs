/*
 * A submit-button field tied to another control on the same page. Setting Adjacent stores the
 * control and reports the page indexes of both controls through the owner's events. The
 * constructor only stores the initial neighbour and raises no event.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public class SubmitButtonControl : CredentialControl
    {
        private CredentialControl adjacent;

        public SubmitButtonControl(CredentialPage owner, CredentialControl adjacent)
            : base(owner, false)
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
                adjacent = value;
                // Both field ids are positions within the owning page.
                Owner.Events.SetFieldSubmitButton(Owner, Owner.IndexOf(this), Owner.IndexOf(adjacent));
            }
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get
            {
                return _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON;
            }
        }
    }
}
