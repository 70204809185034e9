/*
 * Holds what every tile field shares: the owning page, whether the field starts focused, and
 * default values for field state, interactive state and label.
 */
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Base class for types that represent a control within a credential provider tile.
    /// </summary>
    public abstract class CredentialControl
    {
        public CredentialPage Owner { get; private set; }
        public bool Focus { get; private set; }

        public abstract _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType { get; }

        public virtual _CREDENTIAL_PROVIDER_FIELD_STATE FieldState => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;

        /// <summary>
        /// Focus is fixed at construction: true gives CPFIS_FOCUSED and false gives CPFIS_NONE.
        /// </summary>
        public virtual _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE FieldInteractiveState => Focus ? _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED : _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;

        /// <summary>
        /// Defaults to the runtime class name, for example ComboBoxControl, unless a subclass
        /// overrides it.
        /// </summary>
        public virtual string Label => GetType().Name;

        public CredentialControl(CredentialPage owner, bool focus = false)
        {
            Owner = owner;
            Focus = focus;
        }
    }
}
