using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// Values are ordinal and must match the native CREDENTIAL_PROVIDER_USAGE_SCENARIO order; never insert or reorder
    /// members.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        /// <summary>
        /// Invalid scenario.
        /// </summary>
        CPUS_INVALID = 0,

        /// <summary>
        /// Logging on locally or over TS.
        /// </summary>
        CPUS_LOGON,

        /// <summary>
        /// Unlocking workstation.
        /// </summary>
        CPUS_UNLOCK_WORKSTATION,

        /// <summary>
        /// Changing password.
        /// </summary>
        CPUS_CHANGE_PASSWORD,

        /// <summary>
        /// Credential UI prompt.
        /// </summary>
        CPUS_CREDUI,

        /// <summary>
        /// Pre-logon access provider.
        /// </summary>
        CPUS_PLAP
    }
}
