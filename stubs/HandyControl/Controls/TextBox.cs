// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;

namespace HandyControl.Controls
{
    /// <summary>A text box that can show a validation error.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register(nameof(IsError), typeof(bool), typeof(TextBox));
        public static readonly DependencyProperty ErrorStrProperty = DependencyProperty.Register(nameof(ErrorStr), typeof(string), typeof(TextBox));

        public bool IsError { get => (bool)GetValue(IsErrorProperty); set => SetValue(IsErrorProperty, value); }
        public string ErrorStr { get => (string)GetValue(ErrorStrProperty); set => SetValue(ErrorStrProperty, value); }
    }
}
