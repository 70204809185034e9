/*
 * Holds the enterprise flag and the lock and unlock sensitivities (each 0 to 1) that GetSettings
 * reads from JSON; the defaults stay when the JSON omits them.
 */
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Setup.Windows
{
  public class Settings
  {
    [Required]
    public bool IsEnterprise { get; set; }
    [Required]
    [Range(0d, 1d)]
    public double LockSensitivity { get; set; } = 0.25d;
    [Required]
    [Range(0d, 1d)]
    public double UnlockSensitivity { get; set; } = 0.7d;
  }
}
