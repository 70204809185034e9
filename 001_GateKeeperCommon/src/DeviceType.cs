using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Common
{
    /// <summary>
    /// The kind of authenticating device a user holds. The first values are those the hub and the
    /// dock app share; later members are appended.
    /// </summary>
    public enum DeviceType
    {
        [Display(Name = "GKCHAIN")]
        GKChain = 0,
        [Display(Name = "HALBERD")]
        Halberd = 1,
        [Display(Name = "ANDROID")]
        Android = 2,
        [Display(Name = "IPHONE")]
        IPhone = 3,
        [Display(Name = "GKBADGE")]
        GKBadge = 4,
        [Display(Name = "SUPERUSER")]
        SuperUser = 5,
        [Display(Name = "FINGERPRINT")]
        Fingerprint = 6,
        [Display(Name = "SMARTCARD")]
        SmartCard = 7,
        [Display(Name = "GATEKEEPER")]
        GateKeeper = 8,
        [Display(Name = "CLIQUE")]
        CliqUE = 9,
        [Display(Name = "CLIQUEBURN")]
        CliqUEBurn = 10,
        [Display(Name = "ECO")]
        ECO = 11,
        [Display(Name = "ECOBURN")]
        ECOBurn = 12,
        [Display(Name = "IPAD")]
        IPad = 13,
        [Display(Name = "COD")]
        COD = 14,
        [Display(Name = "SMARTCARDCSP")]
        SmartCardCSP = 15
    }
}
