/*
 * Sensor placement choices numbered from zero; display names such as "Above Desk" add spaces that
 * member names cannot hold.
 */
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Setup.Windows
{
    public enum SensorLocation
    {
        [Display(Name = "Monitor")]
        Monitor = 0,
        [Display(Name = "Above Desk")]
        AboveDesk = 1,
        [Display(Name = "Below Desk")]
        BelowDesk = 2,
        [Display(Name = "Obstructed")]
        Obstructed = 3
    }
}
