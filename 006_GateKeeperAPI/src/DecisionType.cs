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
        Lock = 1,
        /// <summary>
        /// Do nothing
        /// </summary>
        None = 0,
        /// <summary>
        /// Clients should unlock the user's dekstop immediately
        /// </summary>
        Unlock = 2,
    }
}
