// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls
{
    /// <summary>
    /// A password box that can show its text and bind it (UnsafePassword). WPF's PasswordBox is sealed, so this is a
    /// Control standing for one.
    /// </summary>
    public partial class PasswordBox : Control
    {
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register(nameof(IsError), typeof(bool), typeof(PasswordBox));
        public static readonly DependencyProperty ErrorStrProperty = DependencyProperty.Register(nameof(ErrorStr), typeof(string), typeof(PasswordBox));
        public static readonly DependencyProperty IsSafeEnabledProperty = DependencyProperty.Register(nameof(IsSafeEnabled), typeof(bool), typeof(PasswordBox));
        public static readonly DependencyProperty UnsafePasswordProperty = DependencyProperty.Register(nameof(UnsafePassword), typeof(string), typeof(PasswordBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ShowEyeButtonProperty = DependencyProperty.Register(nameof(ShowEyeButton), typeof(bool), typeof(PasswordBox));

        public bool IsError { get => (bool)GetValue(IsErrorProperty); set => SetValue(IsErrorProperty, value); }
        public string ErrorStr { get => (string)GetValue(ErrorStrProperty); set => SetValue(ErrorStrProperty, value); }
        public bool IsSafeEnabled { get => (bool)GetValue(IsSafeEnabledProperty); set => SetValue(IsSafeEnabledProperty, value); }
        public string UnsafePassword { get => (string)GetValue(UnsafePasswordProperty); set => SetValue(UnsafePasswordProperty, value); }
        public bool ShowEyeButton { get => (bool)GetValue(ShowEyeButtonProperty); set => SetValue(ShowEyeButtonProperty, value); }
        public string Password { get; set; }
    }
}
