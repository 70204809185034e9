extern alias NativeWindows;
using NativeWindows::GateKeeper.Native.Windows;

namespace GateKeeper.Retail.Service
{
    static class Logout
    {
        /// <summary>
        /// Signs out the user of the console session.
        /// </summary>
        public static void sysLogoff()
        {
            NativeMethods.Logoff();
        }
    }
}
