/*
 * Declares two enums, server connection states and device kinds, whose members each carry a
 * Display name and an explicit integer value.
 */
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.AppDock.Windows.Models
{
    /// <summary>
    /// Values are pinned from 0 to 3, so stored integers keep their meaning if members are
    /// reordered.
    /// </summary>
    public enum ServerStatus
    {
        [Display(Name = "Not Connected")]
        NotConnected = 0,
        [Display(Name = "Awaiting Approval")]
        AwaitingApproval = 1,
        [Display(Name = "Connected")]
        Connected = 2,
        [Display(Name = "Reset Required")]
        ResetRequired = 3,
    }

    /// <summary>
    /// Display names are uppercase forms of the member names.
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
    }
}
