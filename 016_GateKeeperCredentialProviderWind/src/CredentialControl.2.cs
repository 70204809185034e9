/*
 * Base for every field on a credential page. It holds the owning page and the initial focus flag,
 * and supplies defaults that subclasses may override. By default a field is shown only in the
 * selected tile and is focused only when Focus is set.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    public abstract class CredentialControl
    {
        public CredentialPage Owner { get; private set; }
        public bool Focus { get; private set; }
        public abstract _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType { get; }
        public virtual _CREDENTIAL_PROVIDER_FIELD_STATE FieldState => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
        public virtual _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE FieldInteractiveState => Focus ? _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED : _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
        /// <summary>
        /// Defaults to the runtime type name, for example "CommandLinkControl". Subclasses such as
        /// EditTextControl return their hint instead.
        /// </summary>
        public virtual string Label => GetType().Name;

        public CredentialControl(CredentialPage owner, bool focus = false)
        {
            Owner = owner;
            Focus = focus;
        }
    }
}
