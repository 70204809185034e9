/*
 * Base for every field a page shows. It binds the control to its owning page and records whether
 * it starts focused. It also supplies defaults that subclasses may override: shown only in the
 * selected tile, focus state derived from Focus, and the runtime type name as the label.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Remote
{
    public abstract class CredentialControl
    {
        public CredentialPage Owner { get; private set; }

        public bool Focus { get; private set; }

        public CredentialControl(CredentialPage owner, bool focus = false)
        {
            this.Owner = owner;
            this.Focus = focus;
        }

        public abstract _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType { get; }

        public virtual _CREDENTIAL_PROVIDER_FIELD_STATE FieldState => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;

        public virtual _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE FieldInteractiveState =>
            Focus ? _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED : _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;

        /// <summary>
        /// For example, a CommandLinkControl, which does not override this, gets the label
        /// "CommandLinkControl".
        /// </summary>
        public virtual string Label => this.GetType().Name;
    }
}
