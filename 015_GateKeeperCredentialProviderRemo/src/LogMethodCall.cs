/*
 * Builds a log prefix from the calling method's stack frame, for example
 * CredentialPage::Advise::text.
 */
using System.Diagnostics;

namespace GateKeeper.CredentialProvider.Remote
{
    public static class LogMethodCall
    {
        public static string MethodCall(string text = "")
        {
            var frame = new StackTrace().GetFrame(1);

            var method = frame.GetMethod();

            return method.DeclaringType?.Name + "::" + method.Name + "::" +  text;
        }
    }
}
