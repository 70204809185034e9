// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;
using System.Windows.Controls;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>A panel that slides in from a side of the window, holding one child.</summary>
    public class Drawer : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Drawer));
        public static readonly DependencyProperty DockProperty = DependencyProperty.Register(nameof(Dock), typeof(Dock), typeof(Drawer));
        public static readonly DependencyProperty ShowModeProperty = DependencyProperty.Register(nameof(ShowMode), typeof(DrawerShowMode), typeof(Drawer));
        public static readonly DependencyProperty MaskCanCloseProperty = DependencyProperty.Register(nameof(MaskCanClose), typeof(bool), typeof(Drawer));

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public Dock Dock { get => (Dock)GetValue(DockProperty); set => SetValue(DockProperty, value); }
        public DrawerShowMode ShowMode { get => (DrawerShowMode)GetValue(ShowModeProperty); set => SetValue(ShowModeProperty, value); }
        public bool MaskCanClose { get => (bool)GetValue(MaskCanCloseProperty); set => SetValue(MaskCanCloseProperty, value); }

        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;
    }
}
