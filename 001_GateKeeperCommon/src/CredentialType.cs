using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Common
{
    /// <summary>
    /// What a stored credential is for. Values are stored and synced, so members are appended.
    /// </summary>
    public enum CredentialType
    {
        [Display(Name = "Web")]
        Web = 0x01,
        [Display(Name = "OTP")]
        Otp = 0x02,
        [Display(Name = "Physical")]
        Physical = 0x03,
        [Display(Name = "WinLocal")]
        WindowsLocal = 0x04,
        [Display(Name = "MacLocal")]
        MacLocal = 0x05,
        [Display(Name = "Domain")]
        Domain = 0x06,
        [Display(Name = "Application")]
        Application = 0x07,
        [Display(Name = "AzureAD")]
        AzureAD = 0x08,
        [Display(Name = "SecureNotes")]
        SecureNotes = 0x09,
        [Display(Name = "BankAccount")]
        BankAccount = 0x0A,
        [Display(Name = "CreditCard")]
        CreditCard = 0x0B,
        [Display(Name = "Address")]
        Address = 0x0C,
        [Display(Name = "Form")]
        Form = 0x0D,
        [Display(Name = "RDP")]
        RDP = 0x0E,
        [Display(Name = "ThirdPartyToken")]
        ThirdPartyToken = 0x0F,
        [Display(Name = "ADSmartcard")]
        ADSmartcard = 0x10,
        // Other names the folders use for the same kinds.
        Azure = AzureAD,
        AD = Domain,
        Windows = WindowsLocal,
        WinLocal = WindowsLocal,
        Local = WindowsLocal,
        ADLocal = WindowsLocal,
        // The client's names (011): a domain, an Entra ID domain, a website, a Windows computer (local or remote
        // desktop) and a website with its OTP secret.
        LocalDomain = Domain,
        AzureADDomain = AzureAD,
        Website = Web,
        RemoteLocalWindows = WindowsLocal,
        RemoteWindows = RDP,
        Password_With_OTP = Otp,
        // 007's name for the domain (Active Directory) password credential whose password it changes.
        AD_S = Domain,
        // The add-ons' names (031 RDP, 046 Okta): a domain-joined account; a website password; a website password with
        // its TOTP secret in Data, whose code the service gives as OTP.
        DomainJoined = Domain,
        Password = Web,
        OktaCredential = Otp,
        TOTP = Otp
    }
}
