// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>A desktop notification window.</summary>
    public class Notification : Window
    {
        public static Notification Show(object content, ShowAnimation showAnimation, bool staysOpen = false) => null;
    }
}
