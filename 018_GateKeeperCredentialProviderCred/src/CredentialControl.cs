using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A base class for the different UI controls types to show in the tiles.
    /// </summary>
    public abstract class CredentialControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialControl"/> class.
        /// </summary>
        public CredentialControl(CredentialPage owner, bool focus = false)
        {
            // Owner is fixed for the control's lifetime. Subclasses report changes through
            // Owner.Events using Owner.IndexOf(this), so a control belongs to exactly one page.
            Owner = owner;
            // Focus is fixed at construction. FieldInteractiveState reports CPFIS_FOCUSED only
            // when it is true.
            Focus = focus;
        }

        /// <summary>
        /// Gets the type of the field.
        /// </summary>
        public abstract _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType { get; }

        /// <summary>
        /// Gets the owner of this object.
        /// </summary>
        public CredentialPage Owner { get; private set; }

        /// <summary>
        /// Gets if this control should be focused
        /// </summary>
        public bool Focus { get; private set; }

        /// <summary>
        /// Gets the field display state
        /// </summary>
        public virtual _CREDENTIAL_PROVIDER_FIELD_STATE FieldState { get => _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE; }

        /// <summary>
        /// Gets the field interactive state
        /// </summary>
        public virtual _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE FieldInteractiveState { get => Focus ? _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED : _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE; }

        /// <summary>
        /// Gets the label text for the control.
        /// </summary>
        public virtual string Label { get => GetType().Name; }
    }
}
