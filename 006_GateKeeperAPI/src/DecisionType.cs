namespace GateKeeper.API
{
    /// <summary>
    /// Defines the enforcement actions the service can carry out to manage a user's session
    /// </summary>
    /// <remarks>
    /// These decisions rely on the proximity of a user's token/phone, when the use of one, via the API
    /// </remarks>
    public enum DecisionType
    {
        /// <summary>
        /// Clients should lock the users's desktop immediately
        /// </summary>
        Lock,
        /// <summary>
        /// Do nothing
        /// </summary>
        None,
        /// <summary>
        /// Clients should unlock the user's dekstop immediately
        /// </summary>
        Unlock,
    }
}
