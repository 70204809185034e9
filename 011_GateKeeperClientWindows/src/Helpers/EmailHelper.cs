/*
 * Checks email addresses by parsing them with MailAddress.
 */
using System.Net.Mail;

namespace GateKeeper.Client.Windows.Helpers
{
    public class EmailHelper
    {
        public static bool IsValidEmail(string email)
        {
            try
            {
                var address = new MailAddress(email);
                return address.Address == email;
            }
            catch
            {
                // Null, empty or malformed input throws and yields false.
                return false;
            }
        }
    }
}
