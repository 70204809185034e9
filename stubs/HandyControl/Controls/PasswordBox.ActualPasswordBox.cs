// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
namespace HandyControl.Controls
{
    public partial class PasswordBox
    {
        /// <summary>The WPF password box inside the control, which takes the keyboard focus.</summary>
        public System.Windows.Controls.PasswordBox ActualPasswordBox { get; }
    }
}
