/*
 * Returns the Display attribute name of an enum value's member, and returns null instead of
 * throwing when that lookup fails.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace GateKeeper.Setup.Windows.Extensions
{
    public static class EnumExtensions
    {
        public static string GetDisplayName(this Enum enumValue)
        {
            try
            {
                MemberInfo member = enumValue.GetType().GetMember(enumValue.ToString()).First();
                var attr = member.GetCustomAttribute<DisplayAttribute>();
                return attr.GetName();
            }
            catch (Exception)
            {
            }
            // Failures end here: an undefined value gives no member, so First throws, and a
            // missing attribute makes GetName throw.
            return null;
        }           
    }
}
