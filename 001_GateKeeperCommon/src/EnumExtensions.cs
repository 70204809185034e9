using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace GateKeeper.Common
{
    /// <summary>
    /// Extension for reading a DisplayAttribute name off enum members.
    /// </summary>
    public static class EnumExtensions
    {
       
        /// <summary>
        /// Returns the Display attribute value on an enum item.
        /// </summary>
        /// <param name="enumValue">The current instance of the enum.</param>
        /// <returns>Returns the Display attribute value on an enum item, or the enum item's name.</returns>
        public static string GetDisplayName(this System.Enum enumValue)
        {
            try
            {
                // Falls back to the member name when there is no DisplayAttribute or no Name. A
                // combined flags value such as "A, B" matches no member and returns that text.
                return enumValue.GetType()
                                .GetMember(enumValue.ToString())
                                .FirstOrDefault()
                                ?.GetCustomAttribute<DisplayAttribute>()
                                ?.GetName() ?? enumValue.ToString();
            }
            catch
            {
                // A null enumValue throws on GetType and ends here, returning null.
                return enumValue?.ToString();
            }
        }
    }
}
