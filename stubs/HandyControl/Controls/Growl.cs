// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows.Controls;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>Toast messages stacked in a corner; the static methods show one.</summary>
    public class Growl : Control
    {
        public static void Success(GrowlInfo growlInfo) { }
        public static void Warning(GrowlInfo growlInfo) { }
        public static void Error(GrowlInfo growlInfo) { }
        public static void Ask(GrowlInfo growlInfo) { }
    }
}
