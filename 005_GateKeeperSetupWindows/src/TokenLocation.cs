/*
 * Defines the four places a token can be carried, each with a display name that annotation-aware
 * UI can show.
 */
namespace GateKeeper.Setup.Windows
{
    using System.ComponentModel.DataAnnotations;
    using System.Resources;
    using GateKeeper.Common;
    using GateKeeper.DataService.Windows;
    
    
    /// <summary>
    /// Each value is numbered explicitly, so a stored number keeps its meaning even if the members
    /// are reordered.
    /// </summary>
    public enum TokenLocation
    {
        // Places where a token can be found

        [Display(Name = "Lanyard")]
        Lanyard = 0,

        [Display(Name = "Badge")]
        Badge = 1,

        [Display(Name = "Belt")]
        Belt = 2,

        [Display(Name = "Pocket")]
        Pocket = 3,
    }
}
