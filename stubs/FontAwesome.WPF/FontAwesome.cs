// Compile-only stand-in for FontAwesome.WPF (not served): only the members that the clients call; it draws nothing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsPrefix("http://schemas.fontawesome.io/icons/", "fa")]
[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>The icons that the clients name.</summary>
    public enum FontAwesomeIcon
    {
        Copy,
        Eye,
        EyeSlash,
    }

    /// <summary>A text block showing one icon of the icon font.</summary>
    public class FontAwesome : TextBlock
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(FontAwesome));

        public FontAwesomeIcon Icon { get => (FontAwesomeIcon)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    }
}
