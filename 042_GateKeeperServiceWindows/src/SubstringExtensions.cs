/*
 * Cuts a string at a separator, returning "" rather than throwing when the separator is absent.
 */
namespace GateKeeper.Service.Windows
{
    internal static class SubstringExtensions
    {
        /// <summary>
        ///  Get string value before [first] a.
        /// </summary>
        public static string Before(this string value, string a)
        {
            // Uses the first match, so "user@host@x".Before("@") gives "user".
            int posA = value.IndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            return value.Substring(0, posA);
        }

        /// <summary>
        /// Get string value after [last] a.
        /// </summary>
        public static string After(this string value, string a)
        {
            // Uses the last match, so "a/b/c".After("/") gives "c".
            int posA = value.LastIndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            // A separator at the very end leaves nothing after it, so "abc/".After("/") returns
            // "".
            if (adjustedPosA >= value.Length)
            {
                return "";
            }
            return value.Substring(adjustedPosA);
        }
    }
}
