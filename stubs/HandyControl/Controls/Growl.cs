// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;
using System.Windows.Controls;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>Toast messages stacked in a corner; the static methods show one.</summary>
    public class Growl : Control
    {
        /// <summary>Marks the panel that shows the window's growls.</summary>
        public static readonly DependencyProperty GrowlParentProperty = DependencyProperty.RegisterAttached("GrowlParent", typeof(bool), typeof(Growl));

        public static void SetGrowlParent(DependencyObject element, bool value) => element.SetValue(GrowlParentProperty, value);
        public static bool GetGrowlParent(DependencyObject element) => (bool)element.GetValue(GrowlParentProperty);

        public static void Success(GrowlInfo growlInfo) { }
        public static void Warning(GrowlInfo growlInfo) { }
        public static void Error(GrowlInfo growlInfo) { }
        public static void Ask(GrowlInfo growlInfo) { }
    }
}
