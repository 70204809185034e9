/*
 * Carries one user setting name and value, which SetSetting sends as its JSON body.
 */
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Common.LocalServerDto
{
  public class SetUserSettingDto
  {
    [Required] public string Name { get; set; }
    [Required] public string Value { get; set; }
  }
}
