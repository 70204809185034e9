using System.Linq;
using System.Text.RegularExpressions;

namespace GateKeeper.CredentialProviderUI.Windows.Helpers
{
    public static class PhoneHelper
    {
        /// <summary>
        /// A phone number as people write it: an optional leading +, then digits with spaces, dots, dashes or
        /// parentheses between them, 7 to 15 digits in all (the international limit).
        /// </summary>
        public static bool IsValidPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone) || !Regex.IsMatch(phone.Trim(), @"^\+?[0-9 ().-]+$"))
                return false;
            int digits = phone.Count(char.IsDigit);
            return digits >= 7 && digits <= 15;
        }
    }
}
