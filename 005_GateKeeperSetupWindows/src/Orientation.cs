/*
 * Horizontal position choices with display names; Left is -1 and Right is 1, either side of Center
 * at zero.
 */
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Setup.Windows
{
    public enum Orientation
    {
        [Display(Name = "Left")]
        Left = -1,
        [Display(Name = "Center")]
        Center = 0,
        [Display(Name = "Right")]
        Right = 1
    }
}
