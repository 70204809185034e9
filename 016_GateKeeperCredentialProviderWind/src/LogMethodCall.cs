using System.Diagnostics;
using System.Reflection;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Builds log prefixes naming the calling type and method.
    /// </summary>
    public static class LogMethodCall
    {
        /// <summary>
        /// Method to log a method call with a given text
        /// </summary>
        /// <param name="text">Optionally text to write a particular message</param>
        /// <returns>The type, method and a given text.</returns>
        public static string MethodCall(string text = "")
        {
            // Frame 1 is the method that called MethodCall, not MethodCall itself.
            MethodBase methodBase = (new StackTrace()).GetFrame(1).GetMethod();
            // Example: called from OTPPage.OnLogin with no text, this gives "OTPPage::OnLogin::".
            return methodBase.DeclaringType?.Name + "::" + methodBase.Name + "::" + text;
        }
    }
}
