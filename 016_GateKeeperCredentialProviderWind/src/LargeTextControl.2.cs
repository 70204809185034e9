/*
 * A read-only large text field whose text is stored locally. Each assignment through Text also
 * pushes the new value to the host through the owning page's Events, at this control's index in
 * the page.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/windows/win32/api/credentialprovider/ne-credentialprovider-_credential_provider_field_type
    /// </summary>
    public class LargeTextControl : CredentialControl
    {
        private string text;
        public LargeTextControl(CredentialPage owner, string text) : base(owner)
        {
            this.text = text;
        }

        /// <summary>
        /// The constructor stores the first text without notifying the host. Only the setter sends
        /// it, so the setter needs Owner.Events to be available.
        /// </summary>
        public string Text
        {
            get { return this.text; }
            set
            {
                this.text = value;
                this.Owner.Events.SetFieldString(this.Owner, this.Owner.IndexOf(this), value);
            }
        }

        public override CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_FIELD_TYPE FieldType
        {
            get { return CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT; }
        }
    }
}
