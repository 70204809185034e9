/*
 * Reads the Name of the DisplayAttribute on an enum value's member.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace GateKeeper.Service.Windows
{
    public static class Extensions
    {
        public static string GetDisplayName(this Enum enumValue)
        {
            try
            {
                // Returns null when the member has no DisplayAttribute or when ToString names no
                // member, such as an undefined numeric value.
                return enumValue.GetType().GetMember(enumValue.ToString()).First().GetCustomAttribute<DisplayAttribute>().GetName();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
