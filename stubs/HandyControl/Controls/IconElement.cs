// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;
using System.Windows.Media;

namespace HandyControl.Controls
{
    /// <summary>Attached icon geometry of a button or label.</summary>
    public class IconElement
    {
        public static readonly DependencyProperty GeometryProperty = DependencyProperty.RegisterAttached("Geometry", typeof(Geometry), typeof(IconElement));

        public static void SetGeometry(DependencyObject element, Geometry value) => element.SetValue(GeometryProperty, value);
        public static Geometry GetGeometry(DependencyObject element) => (Geometry)element.GetValue(GeometryProperty);
    }
}
