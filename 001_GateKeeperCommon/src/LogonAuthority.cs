namespace GateKeeper.Common
{
    /// <summary>
    /// Who validates a logon on this computer. Domain and ActiveDirectory name the on-premises
    /// domain, LocalAccount the local machine.
    /// </summary>
    public enum LogonAuthority
    {
        LocalMachine,
        OnPremDomain,
        AzureAD,
        LocalAccount = LocalMachine,
        Domain = OnPremDomain,
        ActiveDirectory = OnPremDomain
    }
}
