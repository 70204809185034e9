// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>Attached properties for an input's title, placeholder and "necessary" mark.</summary>
    public class InfoElement
    {
        /// <summary>
        /// Only stored here; HandyControl's styles show the title and placeholder.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached("Title", typeof(string), typeof(InfoElement));
        public static readonly DependencyProperty NecessaryProperty = DependencyProperty.RegisterAttached("Necessary", typeof(bool), typeof(InfoElement));
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(InfoElement));
        public static readonly DependencyProperty TitlePlacementProperty = DependencyProperty.RegisterAttached("TitlePlacement", typeof(TitlePlacementType), typeof(InfoElement));

        public static void SetTitle(DependencyObject element, string value) => element.SetValue(TitleProperty, value);
        public static string GetTitle(DependencyObject element) => (string)element.GetValue(TitleProperty);
        public static void SetNecessary(DependencyObject element, bool value) => element.SetValue(NecessaryProperty, value);
        public static bool GetNecessary(DependencyObject element) => (bool)element.GetValue(NecessaryProperty);
        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
        public static void SetTitlePlacement(DependencyObject element, TitlePlacementType value) => element.SetValue(TitlePlacementProperty, value);
        public static TitlePlacementType GetTitlePlacement(DependencyObject element) => (TitlePlacementType)element.GetValue(TitlePlacementProperty);
    }
}
