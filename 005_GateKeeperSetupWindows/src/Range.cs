/*
 * Distance bands Near, Mid and Far with display names, numbered upward from zero.
 */
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Setup.Windows
{
    public enum Range
    {
        [Display(Name = "Near")]
        Near = 0,
        [Display(Name = "Mid")]
        Mid = 1,
        [Display(Name = "Far")]
        Far = 2
    }
}
